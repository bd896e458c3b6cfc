// Stand-in for the CAD host's .NET API (the CAD system is not rebuilt): only the members the plug-in
// calls, working on a drawing read from a plain text file (its format is in Program.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Teigha.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Teigha.Geometry
{
    // Translations only: all that a block reference's transform needs here.
    public struct Matrix3d
    {
        public readonly double X, Y, Z;

        public Matrix3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}

namespace Teigha.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public struct ObjectId
    {
        internal DBObject Object;
    }

    public class DBObject
    {
        public virtual object Clone() => MemberwiseClone();
    }

    public class DBObjectCollection : List<DBObject> { }

    public class Entity : DBObject
    {
        public string Name;
        public double X, Y, Z;

        public void TransformBy(Matrix3d transform) { X += transform.X; Y += transform.Y; Z += transform.Z; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", GetType().Name, Name, X, Y, Z);
    }

    public class Solid3d : Entity { }

    public class Region : Entity { }

    // A type that the export leaves out.
    public class Line : Entity { }

    public class Body : Entity
    {
        // Not real ACIS: a plain listing, one entity a line.
        public static void AcisOut(string fileName, DBObjectCollection entities) =>
            File.WriteAllLines(fileName, new[] { "NOT ACIS: stand-in listing (type name x y z)" }.Concat(entities.Select(e => e.ToString())));
    }

    public class BlockReference : Entity
    {
        public ObjectId BlockTableRecord { get; internal set; }

        public Matrix3d BlockTransform => new Matrix3d(X, Y, Z);
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Ids = new List<ObjectId>();

        public IEnumerator<ObjectId> GetEnumerator() => Ids.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Database
    {
        internal readonly List<ObjectId> ModelSpace = new List<ObjectId>();

        public Database(string fileName)
        {
            var blocks = new Dictionary<string, BlockTableRecord>();
            var owner = ModelSpace;
            foreach (var line in File.ReadAllLines(fileName))
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                if (words[0] == "block")
                {
                    owner = (blocks[words[1]] = new BlockTableRecord()).Ids;
                    continue;
                }
                if (words[0] == "end")
                {
                    owner = ModelSpace;
                    continue;
                }
                var type = typeof(Entity).Assembly.GetType("Teigha.DatabaseServices." + words[0]);
                if (type == null || !type.IsSubclassOf(typeof(Entity)) || words.Length != 5)
                    throw new InvalidDataException("Bad drawing line: " + line);
                var entity = (Entity)Activator.CreateInstance(type);
                entity.Name = words[1];
                entity.X = double.Parse(words[2], CultureInfo.InvariantCulture);
                entity.Y = double.Parse(words[3], CultureInfo.InvariantCulture);
                entity.Z = double.Parse(words[4], CultureInfo.InvariantCulture);
                if (entity is BlockReference reference)
                    reference.BlockTableRecord = new ObjectId { Object = blocks[words[1]] };
                owner.Add(new ObjectId { Object = entity });
            }
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// Returns the stored object whatever mode is asked for, so an object opened ForRead can
        /// still be changed here; the host API opens the object in the given mode and throws on
        /// writes to an object opened only for read.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;

        public void Abort() { }

        /// <summary>
        /// Does nothing here; in the host API, disposing a transaction that was never committed
        /// aborts it and undoes its changes.
        /// </summary>
        public void Dispose() { }
    }
}

namespace HostMgd.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error, None }

    public class SelectionSet
    {
        readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids) { _ids = ids; }

        public ObjectId[] GetObjectIds() => _ids;
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; internal set; }
        public SelectionSet Value { get; internal set; }
    }

    public class Editor
    {
        readonly Database _database;

        internal Editor(Database database) { _database = database; }

        public PromptSelectionResult SelectAll() => _database.ModelSpace.Count == 0
            ? new PromptSelectionResult { Status = PromptStatus.Error }
            : new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(_database.ModelSpace.ToArray()) };

        public void WriteMessage(string message) => Console.Write(message);
    }
}

namespace HostMgd.ApplicationServices
{
    public static class Application
    {
        public static object AcadApplication { get; } = new nanoCAD.Application();
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        public Document Open(string fileName) => MdiActiveDocument = new Document(new Database(fileName));
    }

    public class Document
    {
        internal Document(Database database) { Database = database; Editor = new Editor(database); }

        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace nanoCAD
{
    public class Application
    {
        public int LocaleId => CultureInfo.CurrentUICulture.LCID;
        public string Path => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        public Utility Utility { get; } = new Utility();
    }

    public class Utility
    {
        public string TranslateString(string text) => text;
    }
}
