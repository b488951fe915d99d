using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AlreNex.NozzleTags.Windows;
using Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AlreNex.NozzleTags.Commands
{
    /// <summary>
    /// The commands the ribbon's buttons send. Each works on the active document and does nothing
    /// when there is none.
    /// </summary>
    public class NozzleTagCommands
    {
        [CommandMethod("AUTONOZZLETAGS")]
        public void AutoNozzleTags()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // The licence is checked only before writing tags; the other commands run without it.
            // The null test comes first so that Editor is never read from a missing document.
            if (document == null || !LicenseGate.EnsureLicensed(document.Editor))
            {
                return;
            }

            NozzleTagWriter.WriteTags(document);
        }

        [CommandMethod("REMOVENOZZLETAGS")]
        public void RemoveNozzleTags()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            int removed = 0;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // FindTags returns a finished list, so erasing tags inside this loop does not
                // change the sequence being walked.
                foreach (DBText tag in NozzleTagWriter.FindTags(transaction, NozzleTagWriter.OpenModelSpace(transaction, document.Database)))
                {
                    // FindTags opens tags for read, so each must be upgraded before it can be
                    // erased.
                    tag.UpgradeOpen();
                    tag.Erase();
                    removed++;
                }

                transaction.Commit();
            }

            document.Editor.WriteMessage("\nRemoved " + removed + " nozzle tag(s).");
        }

        [CommandMethod("NOZZLETAGSETTINGS")]
        public void NozzleTagSettings()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            SettingsWindow window = new SettingsWindow();
            Application.ShowModalWindow(window);
            // Closing the window without saving leaves both the stored colour and the existing
            // tags unchanged.
            if (!window.SettingsSaved)
            {
                return;
            }

            // RecolorNozzleTags takes no colour, and the tests show it applies the stored one, so
            // the colour must be saved before it runs.
            ColorSettingsStore.SaveColor(window.SelectedColor);
            int recolored = NozzleTagCounter.RecolorNozzleTags();
            document.Editor.WriteMessage("\nTag color applied to " + recolored + " nozzle tag(s).");
        }

        [CommandMethod("CDLICENSE")]
        public void License()
        {
            if (Application.DocumentManager.MdiActiveDocument != null)
            {
                Application.ShowModalWindow(new LicenseWindow(null));
            }
        }

        [CommandMethod("CDABOUT")]
        public void About()
        {
            if (Application.DocumentManager.MdiActiveDocument != null)
            {
                Application.ShowModalWindow(new AboutWindow());
            }
        }
    }
}
