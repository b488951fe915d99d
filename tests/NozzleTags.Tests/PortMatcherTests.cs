/*
 * Checks how PortMatcher pairs the ports of a piece of equipment with the data-link rows linked to
 * it. It uses an in-memory Database and a DataLinksManager registered on the current plant
 * project. Each test appends equipment with named ports, links rows to numbered slots of its
 * object id, and compares the resulting map keyed by port index.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;
using Licensing;
using Localization;
using Xunit;

namespace NozzleTags.Tests
{
    /// <summary>
    /// PlantApplication.CurrentProject is global, so tests that set it share a collection and do
    /// not run at the same time.
    /// </summary>
    [Collection("Active document")]
    public class PortMatcherTests
    {
        private readonly Database _database = new Database();
        private readonly DataLinksManager _manager = new DataLinksManager();

        public PortMatcherTests()
        {
            PlantProject project = new PlantProject();
            // Registering the manager under the part name that Messages.ac() gives is what lets
            // PortMatcher.GetDataLinksManager find it in the first test.
            project.ProjectParts[Messages.ac()] = new Project { DataLinksManager = _manager };
            PlantApplication.CurrentProject = project;
        }

        private Equipment AddEquipment(params Port[] ports)
        {
            Equipment equipment = new Equipment(ports);
            using Transaction transaction = _database.TransactionManager.StartTransaction();
            NozzleTagWriter.OpenModelSpace(transaction, _database).AppendEntity(equipment);
            return equipment;
        }

        private int LinkSlot(Equipment equipment, int slot)
        {
            // The returned row id is what the assertions compare against the map.
            int rowId = _manager.AddRow(new KeyValuePair<string, string>("Row", "slot " + slot));
            _manager.Link(_manager.MakeAcPpObjectId(equipment.ObjectId, slot), rowId);
            return rowId;
        }

        private static Port Port(string name, double x) => new Port { Name = name, Position = new Point3d(x, 0, 0) };

        [Fact]
        public void PortsTakeTheRowOfTheirSlotThenTheRestInReadOrder()
        {
            Equipment equipment = AddEquipment(Port("S1", 0), Port("S2", 10), Port("S3", 20));
            // Slots are linked out of order, and slot 5 lies beyond the three ports.
            int beyondPorts = LinkSlot(equipment, 5);
            int second = LinkSlot(equipment, 2);
            int first = LinkSlot(equipment, 1);

            Dictionary<int, NozzleTag> map = PortMatcher.MatchPortsToRecords(
                PortMatcher.GetDataLinksManager(), equipment.ObjectId, equipment.GetPorts(PortType.All));

            // Ports 0 and 1 take the rows of slots 1 and 2. Port 2, whose slot 3 has no row, takes
            // the one row left over, slot 5.
            Assert.Equal(3, map.Count);
            Assert.Equal(first, map[0].RowId);
            Assert.Equal(second, map[1].RowId);
            Assert.Equal(beyondPorts, map[2].RowId);
        }

        [Fact]
        public void NoManagerOrNoPortsGivesAnEmptyMap()
        {
            Equipment withPorts = AddEquipment(Port("S1", 0));
            Equipment withoutPorts = AddEquipment();
            LinkSlot(withPorts, 1);
            LinkSlot(withoutPorts, 1);

            // A null manager and equipment without ports both give an empty map, even though each
            // piece of equipment has a linked row.
            Assert.Empty(PortMatcher.MatchPortsToRecords(null, withPorts.ObjectId, withPorts.GetPorts(PortType.All)));
            Assert.Empty(PortMatcher.MatchPortsToRecords(_manager, withoutPorts.ObjectId, withoutPorts.GetPorts(PortType.All)));
        }
    }
}
