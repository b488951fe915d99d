using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AlreNex.NozzleTags.Helpers
{
    /// <summary>
    /// Marks drawing objects as the plug-in's own with xdata under its registered application
    /// name, and reads the text values kept there.
    /// </summary>
    internal static class XDataHelper
    {
        public static bool HasOurXData(object dbObject, string appName)
        {
            return dbObject is DBObject marked && marked.GetXDataForApplication(appName) != null;
        }

        /// <summary>
        /// Registers the application in the drawing when it is missing, then replaces the object's
        /// xdata under that name with the given texts. The object must be open for write.
        /// </summary>
        public static void WriteXData(Transaction transaction, Database database, DBObject dbObject, string appName, params string[] values)
        {
            RegAppTable regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (!regApps.Has(appName))
            {
                regApps.UpgradeOpen();
                RegAppTableRecord record = new RegAppTableRecord { Name = appName };
                regApps.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            List<TypedValue> data = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName) };
            data.AddRange(values.Select(value => new TypedValue((int)DxfCode.ExtendedDataAsciiString, value)));
            using (ResultBuffer buffer = new ResultBuffer(data.ToArray()))
            {
                dbObject.XData = buffer;
            }
        }

        /// <summary>
        /// The texts kept under the application name, in order; empty when the object has none.
        /// </summary>
        public static string[] ReadXData(DBObject dbObject, string appName)
        {
            using (ResultBuffer buffer = dbObject.GetXDataForApplication(appName))
            {
                if (buffer == null)
                {
                    return new string[0];
                }

                return buffer.AsArray()
                    .Where(value => value.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                    .Select(value => value.Value as string)
                    .ToArray();
            }
        }
    }
}
