// Stand-in for AutoCAD Plant 3D: the current project and its parts, data links between drawing
// objects and property rows, and equipment with its ports, kept in memory. Not the host's code; it
// lets the plug-in run outside AutoCAD.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PlantInstance
{
    public static class PlantApplication
    {
        public static PlantProject CurrentProject { get; set; }
    }
}

namespace Autodesk.ProcessPower.ProjectManager
{
    public class Project
    {
        public DataLinksManager DataLinksManager { get; set; }
    }

    public class PlantProject : Project
    {
        /// <summary>The project's parts by name; a name not held throws KeyNotFoundException.</summary>
        public Dictionary<string, Project> ProjectParts { get; } = new Dictionary<string, Project>();
    }
}

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>An object, or one of its numbered sub-objects, as a key of the data links.</summary>
    public readonly record struct PpObjectId(ObjectId ObjectId, int SubIndex);

    /// <summary>Rows of properties, the objects linked to them and relationships between rows.</summary>
    public class DataLinksManager
    {
        private readonly List<List<KeyValuePair<string, string>>> _rows = new List<List<KeyValuePair<string, string>>>();
        private readonly Dictionary<PpObjectId, int> _links = new Dictionary<PpObjectId, int>();
        private readonly List<(string Type, string Role1, int Row1, string Role2, int Row2)> _relations =
            new List<(string, string, int, string, int)>();

        /// <summary>Adds a row holding these properties and returns its id.</summary>
        public int AddRow(params KeyValuePair<string, string>[] properties)
        {
            _rows.Add(properties.ToList());
            return _rows.Count - 1;
        }

        public void Link(PpObjectId objectId, int rowId)
        {
            _links[objectId] = rowId;
        }

        public void Relate(string relationshipType, string role1, int rowId1, string role2, int rowId2)
        {
            _relations.Add((relationshipType, role1, rowId1, role2, rowId2));
        }

        public PpObjectId MakeAcPpObjectId(ObjectId objectId, int subIndex) => new PpObjectId(objectId, subIndex);

        /// <summary>The row linked to the object, or -1.</summary>
        public int FindAcPpRowId(ObjectId objectId) => FindAcPpRowId(new PpObjectId(objectId, 0));

        public int FindAcPpRowId(PpObjectId objectId) => _links.TryGetValue(objectId, out int rowId) ? rowId : -1;

        /// <summary>The rows in role2 of the relationships whose role1 is the given row.</summary>
        public List<int> GetRelatedRowIds(string relationshipType, string role1, int rowId, string role2) =>
            _relations
                .Where(relation => relation.Type == relationshipType && relation.Role1 == role1 && relation.Row1 == rowId && relation.Role2 == role2)
                .Select(relation => relation.Row2)
                .ToList();

        public List<KeyValuePair<string, string>> GetAllProperties(int rowId, bool includeHidden) => _rows[rowId].ToList();
    }
}

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public enum PortType
    {
        All,
    }

    public class Port
    {
        public string Name { get; set; }
        public Point3d Position { get; set; }
    }

    public class PortCollection : List<Port>
    {
    }

    public class Equipment : Entity
    {
        private readonly PortCollection _ports = new PortCollection();

        public Equipment(params Port[] ports)
        {
            _ports.AddRange(ports);
        }

        public PortCollection GetPorts(PortType portType) => _ports;
    }
}
