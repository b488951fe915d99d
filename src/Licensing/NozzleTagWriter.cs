using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using AlreNex.NozzleTags.Helpers;
using Localization;

namespace Licensing
{
    /// <summary>
    /// Creates or updates a text tag at each nozzle of the Plant equipment in model space, labelled
    /// from the project's data links. Callers check the licence first.
    /// </summary>
    internal static class NozzleTagWriter
    {
        public static void WriteTags(Document document)
        {
            Editor editor = document.Editor;
            // Without a data links manager, nothing is opened or written. The tests rely on the
            // message below.
            DataLinksManager manager = PortMatcher.GetDataLinksManager();
            if (manager == null)
            {
                editor.WriteMessage("\nNo Plant project data links are available, so no nozzle tags were written.");
                return;
            }

            Database database = document.Database;
            string appName = Messages.b();
            int created = 0;
            int updated = 0;

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTableRecord modelSpace = OpenModelSpace(transaction, database);

                // A tag is known by its equipment's handle and its nozzle's identity, so running the
                // command again updates the tag instead of adding a second one.
                Dictionary<string, DBText> existing = new Dictionary<string, DBText>();
                foreach (DBText tag in FindTags(transaction, modelSpace))
                {
                    // Tags whose xdata holds fewer than two values stay out of the map. A nozzle
                    // they belonged to therefore gets a new tag beside them. If two tags share a
                    // key, the later one wins.
                    string[] values = XDataHelper.ReadXData(tag, appName);
                    if (values.Length >= 2)
                    {
                        existing[values[0] + "|" + values[1]] = tag;
                    }
                }

                // The equipment is collected into a list before any text is appended, so the
                // appends below cannot alter the model space sequence being read.
                List<Equipment> equipments = modelSpace.Cast<ObjectId>()
                    .Select(id => transaction.GetObject(id, OpenMode.ForRead))
                    .OfType<Equipment>()
                    .ToList();

                foreach (Equipment equipment in equipments)
                {
                    PortCollection ports = equipment.GetPorts(PortType.All);
                    Dictionary<int, NozzleTag> matches = PortMatcher.MatchPortsToRecords(manager, equipment.ObjectId, ports);
                    string handle = equipment.Handle.ToString();

                    // The index advances for every port, including ports that are skipped, because
                    // the keys of matches are positions in ports. Moving the increment after the
                    // continue would shift every later match.
                    int portIndex = 0;
                    foreach (Port port in ports)
                    {
                        NozzleTag nozzle;
                        // The label is empty when the port has no match, so nozzle is only used
                        // below when it was found. A match whose tag and size are both blank is
                        // skipped as well.
                        string label = matches.TryGetValue(portIndex++, out nozzle) ? Label(nozzle) : string.Empty;
                        if (label.Length == 0)
                        {
                            continue;
                        }

                        string key = handle + "|" + nozzle.Identity;
                        DBText text;
                        if (existing.TryGetValue(key, out text))
                        {
                            text.UpgradeOpen();
                            updated++;
                        }
                        else
                        {
                            // Only new tags take the stored colour. An updated tag keeps its
                            // colour and only gets new text and a new position.
                            text = new DBText { Color = ColorSettingsStore.LoadColor() };
                            modelSpace.AppendEntity(text);
                            transaction.AddNewlyCreatedDBObject(text, true);
                            XDataHelper.WriteXData(transaction, database, text, appName, handle, nozzle.Identity);
                            // Adding the tag to the map means a second port with the same identity
                            // on the same equipment updates this text, and counts as an update,
                            // instead of creating another.
                            existing[key] = text;
                            created++;
                        }

                        text.TextString = label;
                        // Rerunning the command moves each tag to where its nozzle now is.
                        text.Position = port.Position;
                    }
                }

                transaction.Commit();
            }

            editor.WriteMessage("\nNozzle tags: " + created + " created, " + updated + " updated.");
        }

        /// <summary>
        /// The plug-in's tag texts in model space, opened for read.
        /// </summary>
        public static List<DBText> FindTags(Transaction transaction, BlockTableRecord modelSpace)
        {
            return modelSpace.Cast<ObjectId>()
                .Select(id => transaction.GetObject(id, OpenMode.ForRead))
                .OfType<DBText>()
                .Where(text => XDataHelper.HasOurXData(text, Messages.b()))
                .ToList();
        }

        public static BlockTableRecord OpenModelSpace(Transaction transaction, Database database)
        {
            BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because WriteTags appends to it. FindTags and the
            // remove command reuse this method.
            return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        // The nozzle's tag and its nominal size, joined by a space; empty parts are left out.
        private static string Label(NozzleTag nozzle)
        {
            // For example, a tag of " N1 " with a display size of "150" gives "N1 150". A blank
            // tag gives the size alone.
            string size = PortMatcher.ParseSize(nozzle.RawNominalSize, nozzle.NominalUnit).DisplayText;
            return string.Join(" ", new[] { nozzle.Tag, size }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim()));
        }
    }
}
