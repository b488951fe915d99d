// Stand-in for the AutoCAD drawing database: objects, model space, transactions, registered
// applications and xdata, kept in memory. Not the host's code; it lets the plug-in run outside
// AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public readonly struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _database;

        internal ObjectId(Database database, long handle)
        {
            _database = database;
            Handle = new Handle(handle);
        }

        public bool IsNull => _database is null;
        public Handle Handle { get; }
        internal Database Database => _database;

        public bool Equals(ObjectId other) => _database == other._database && Handle.Value == other.Handle.Value;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.Value.GetHashCode();
    }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values;

        public ResultBuffer(params TypedValue[] values)
        {
            _values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
        public void Dispose()
        {
        }
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            BlockTable blockTable = new BlockTable();
            BlockTableId = Add(blockTable);
            blockTable.Records[BlockTableRecord.ModelSpace] = Add(new BlockTableRecord());
            RegAppTableId = Add(new RegAppTable());
        }

        public ObjectId BlockTableId { get; }
        public ObjectId RegAppTableId { get; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject dbObject)
        {
            ObjectId id = new ObjectId(this, _nextHandle++);
            dbObject.ObjectId = id;
            _objects[id.Handle.Value] = dbObject;
            return id;
        }

        internal DBObject Get(ObjectId id) => _objects[id.Handle.Value];
    }

    public class TransactionManager
    {
        private readonly Database _database;

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        public Transaction StartTransaction() => new Transaction(_database);
    }

    /// <summary>Changes apply at once; Commit and Dispose have nothing left to do.</summary>
    public class Transaction : IDisposable
    {
        private readonly Database _database;

        internal Transaction(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// The open mode is ignored here. In AutoCAD, changing or erasing an object opened ForRead
        /// throws unless UpgradeOpen is called first.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => _database.Get(id);

        public void AddNewlyCreatedDBObject(DBObject dbObject, bool add)
        {
        }

        /// <summary>
        /// Skipping Commit loses nothing here. In AutoCAD, disposing a transaction that was never
        /// committed rolls back its changes.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DBObject
    {
        private readonly List<TypedValue[]> _xdata = new List<TypedValue[]>();

        public ObjectId ObjectId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; private set; }

        public void UpgradeOpen()
        {
        }

        public void Erase()
        {
            IsErased = true;
        }

        /// <summary>
        /// Each application's group, led by its registered name, replaces what that application
        /// held; a group with the name alone removes it.
        /// </summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.SelectMany(group => group).ToArray());
            // This setter does not check the RegAppTable. AutoCAD throws when the xdata names an
            // application that is not registered.
            set
            {
                List<TypedValue> group = null;
                foreach (TypedValue item in value.AsArray().Append(new TypedValue((int)DxfCode.ExtendedDataRegAppName, null)))
                {
                    if (item.TypeCode != (short)DxfCode.ExtendedDataRegAppName)
                    {
                        group?.Add(item);
                        continue;
                    }

                    if (group != null)
                    {
                        _xdata.RemoveAll(existing => SameApplication(existing, (string)group[0].Value));
                        if (group.Count > 1)
                        {
                            _xdata.Add(group.ToArray());
                        }
                    }

                    group = new List<TypedValue> { item };
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            TypedValue[] group = _xdata.FirstOrDefault(existing => SameApplication(existing, applicationName));
            return group is null ? null : new ResultBuffer(group);
        }

        private static bool SameApplication(TypedValue[] group, string applicationName)
        {
            return string.Equals((string)group[0].Value, applicationName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Entity : DBObject
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = string.Empty;
        public Point3d Position { get; set; }
    }

    public class BlockTable : DBObject
    {
        internal Dictionary<string, ObjectId> Records { get; } = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string name] => Records[name];
    }

    /// <summary>Enumerates the ids of the entities it holds that are not erased.</summary>
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = ObjectId.Database.Add(entity);
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() =>
            _entities.Where(id => !id.Database.Get(id).IsErased).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RegAppTable : DBObject
    {
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _names.Contains(name);

        /// <summary>
        /// A duplicate name is accepted here and gets a second record. AutoCAD throws when a symbol
        /// table gets a record whose name it already holds.
        /// </summary>
        public ObjectId Add(RegAppTableRecord record)
        {
            _names.Add(record.Name);
            return ObjectId.Database.Add(record);
        }
    }

    public class RegAppTableRecord : DBObject
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d point) =>
            Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y) + (Z - point.Z) * (Z - point.Z));
    }
}
