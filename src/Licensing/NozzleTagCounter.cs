/*
 * Scans every entity in the active drawing's model space inside one transaction. It skips anything
 * that is not a DBText, and any text that XDataHelper.HasOurXData rejects for the name from
 * Messages.b(). The new colors are committed together at the end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlreNex.NozzleTags.Helpers;

namespace Licensing
{
    /// <summary>
    /// Recolors the plugin's tag texts in model space with the saved tag color and
    /// returns how many were found.
    /// </summary>
    internal static class NozzleTagCounter
    {
        public static int RecolorNozzleTags()
        {
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                // With no open document nothing is scanned and the count is 0.
                return 0;
            }

            Database database = document.Database;
            int recolored = 0;

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId id in modelSpace)
                {
                    DBText text = transaction.GetObject(id, OpenMode.ForRead) as DBText;
                    if (text == null)
                    {
                        continue;
                    }

                    if (!XDataHelper.HasOurXData(text, Localization.Messages.b()))
                    {
                        continue;
                    }

                    // The text was opened for read, so it must be upgraded before its color can be
                    // written.
                    text.UpgradeOpen();
                    // The color is loaded again for each matching text.
                    text.Color = ColorSettingsStore.LoadColor();
                    recolored += 1;
                }

                // Without the commit, disposing the transaction would discard every color change.
                transaction.Commit();
            }

            return recolored;
        }
    }
}
