/*
 * Stand-in for AutoCAD (not AutoCAD itself): the Autodesk.AutoCAD.DatabaseServices types and
 * members that layer_change.dll uses. A Database holds its symbol tables, blocks with their
 * entities and the layout dictionary in memory; ReadDwgFile and SaveAs read and write the
 * stand-in's own plain JSON drawing file (DrawingFile.cs), not the DWG format.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead,
    ForWrite,
}

public enum FileOpenMode
{
    OpenForReadAndAllShare,
}

public enum DwgVersion
{
    Current,
}

/// <summary>線の太さ（1/100 mm）。</summary>
public enum LineWeight
{
    ByLineWeightDefault = -3,
    LineWeight000 = 0,
    LineWeight005 = 5,
    LineWeight009 = 9,
    LineWeight013 = 13,
    LineWeight015 = 15,
    LineWeight018 = 18,
    LineWeight020 = 20,
    LineWeight025 = 25,
    LineWeight030 = 30,
    LineWeight035 = 35,
    LineWeight040 = 40,
    LineWeight050 = 50,
    LineWeight053 = 53,
    LineWeight060 = 60,
    LineWeight070 = 70,
    LineWeight080 = 80,
    LineWeight090 = 90,
    LineWeight100 = 100,
    LineWeight106 = 106,
    LineWeight120 = 120,
    LineWeight140 = 140,
    LineWeight158 = 158,
    LineWeight200 = 200,
    LineWeight211 = 211,
}

/// <summary>オブジェクトへの参照。同じオブジェクトを指す ID は等しい。</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(DBObject obj) => Object = obj;

    internal DBObject Object { get; }

    public static ObjectId Null => default;

    public bool IsNull => Object == null;

    public bool IsErased => Object != null && Object.IsErased;

    public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);

    public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

    public override int GetHashCode() => Object == null ? 0 : RuntimeHelpers.GetHashCode(Object);

    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

public sealed class ObjectIdCollection : IEnumerable
{
    private readonly List<ObjectId> _ids = new();

    public ObjectIdCollection()
    {
    }

    internal ObjectIdCollection(IEnumerable<ObjectId> ids) => _ids.AddRange(ids);

    public int Add(ObjectId id)
    {
        _ids.Add(id);
        return _ids.Count - 1;
    }

    public void Remove(ObjectId id) => _ids.Remove(id);

    public IEnumerator GetEnumerator() => _ids.ToList().GetEnumerator();
}

public abstract class DBObject
{
    public Database Database { get; internal set; }

    public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);

    public bool IsErased { get; private set; }

    /// <summary>
    /// Does nothing in this stub, which tracks no open mode, so any object can be changed however
    /// it was opened.
    /// </summary>
    public void UpgradeOpen()
    {
    }

    public void Erase(bool erasing) => IsErased = erasing;
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = string.Empty;

    /// <summary>外部参照に依存する記号（名前に | を含む）。</summary>
    public bool IsDependent => Name.Contains('|');
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public bool IsLocked { get; set; }

    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);

    public ObjectId LinetypeObjectId { get; set; }

    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
}

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    internal List<Entity> Entities { get; } = new();

    public bool IsLayout =>
        Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) ||
        Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

    public bool IsFromExternalReference { get; internal set; }

    internal void Append(Entity entity)
    {
        Database.Register(entity);
        Entities.Add(entity);
    }

    public IEnumerator GetEnumerator() =>
        Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
}

public abstract class SymbolTable : DBObject, IEnumerable
{
    internal List<SymbolTableRecord> Records { get; } = new();

    public ObjectId this[string name] =>
        Find(name)?.ObjectId ?? throw new AcadException(ErrorStatus.KeyNotFound);

    public bool Has(string name) => Find(name) != null;

    public ObjectId Add(SymbolTableRecord record)
    {
        // ブロック表の *Model_Space などの特別な名前だけは * で始まってよい
        if (this is not BlockTable || !record.Name.StartsWith('*'))
            SymbolUtilityServices.ValidateSymbolName(record.Name, true);
        if (Has(record.Name)) throw new AcadException(ErrorStatus.DuplicateRecordName);
        Database.Register(record);
        Records.Add(record);
        return record.ObjectId;
    }

    internal SymbolTableRecord Find(string name) =>
        Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator GetEnumerator() =>
        Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
}

public sealed class LayerTable : SymbolTable
{
}

public sealed class LinetypeTable : SymbolTable
{
}

public sealed class BlockTable : SymbolTable
{
}

public readonly record struct DBDictionaryEntry(ObjectId Value);

public sealed class DBDictionary : DBObject, IEnumerable
{
    internal List<DBObject> Items { get; } = new();

    public IEnumerator GetEnumerator() => Items.Where(i => !i.IsErased)
        .Select(i => new DBDictionaryEntry(i.ObjectId)).ToList().GetEnumerator();
}

public sealed class Layout : DBObject
{
    public string LayoutName { get; set; } = string.Empty;

    public int TabOrder { get; set; }

    public ObjectId BlockTableRecordId { get; set; }

    public bool ModelType => ((BlockTableRecord)BlockTableRecordId.Object)?.Name
        .Equals("*Model_Space", StringComparison.OrdinalIgnoreCase) == true;
}

public class Entity : DBObject
{
    internal string TypeName { get; init; } = "LINE";

    internal LayerTableRecord LayerRecord { get; set; }

    /// <summary>画層名。存在しない画層は設定できない（AutoCAD と同じ）。</summary>
    public string Layer
    {
        get => LayerRecord?.Name ?? string.Empty;
        set => LayerRecord = (LayerTableRecord)Database.LayerTable.Find(value)
                             ?? throw new AcadException(ErrorStatus.KeyNotFound);
    }
}

public sealed class Viewport : Entity
{
    internal HashSet<ObjectId> Frozen { get; } = new();

    public double CustomScale { get; set; } = 1.0;

    public Point2d ViewCenter { get; set; }

    public Point3d CenterPoint { get; set; }

    public ObjectIdCollection GetFrozenLayers() => new(Frozen);

    public void FreezeLayersInViewport(IEnumerator layerIds)
    {
        while (layerIds.MoveNext()) Frozen.Add((ObjectId)layerIds.Current);
    }

    public void ThawLayersInViewport(IEnumerator layerIds)
    {
        while (layerIds.MoveNext()) Frozen.Remove((ObjectId)layerIds.Current);
    }
}

public static class SymbolUtilityServices
{
    private const string Forbidden = "<>/\\\":;?*,=`";

    /// <summary>記号名の規則（空・256文字以上・禁止文字・制御文字）に反すれば例外。</summary>
    public static void ValidateSymbolName(string name, bool allowVerticalBar)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 ||
            name.Any(c => char.IsControl(c) || Forbidden.Contains(c) || (c == '|' && !allowVerticalBar)))
        {
            throw new AcadException(ErrorStatus.InvalidSymbolTableName);
        }
    }
}

public sealed class Transaction : IDisposable
{
    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        if (id.IsNull) throw new AcadException(ErrorStatus.NullObjectId);
        if (id.IsErased) throw new AcadException(ErrorStatus.WasErased);
        return id.Object;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
    }

    /// <summary>
    /// Does nothing in this stub: changes take effect as soon as they are made.
    /// </summary>
    public void Commit()
    {
    }

    /// <summary>
    /// Does nothing in this stub, unlike AutoCAD, where disposing a transaction that was not
    /// committed undoes its changes.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class TransactionManager
{
    public Transaction StartTransaction() => new();
}

public sealed partial class Database : IDisposable
{
    /// <summary>
    /// Both arguments are ignored in this stub: the tables start empty, with no layer 0 and no
    /// linetypes, unlike AutoCAD, which creates them when buildDefaultDrawing is true.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument) => Reset();

    internal LayerTable LayerTable { get; private set; }

    internal LinetypeTable LinetypeTable { get; private set; }

    internal BlockTable BlockTable { get; private set; }

    internal DBDictionary Layouts { get; private set; }

    public TransactionManager TransactionManager { get; } = new();

    public ObjectId LayerTableId => LayerTable.ObjectId;

    public ObjectId LinetypeTableId => LinetypeTable.ObjectId;

    public ObjectId BlockTableId => BlockTable.ObjectId;

    public ObjectId LayoutDictionaryId => Layouts.ObjectId;

    public ObjectId LayerZero => LayerTable["0"];

    public ObjectId ContinuousLinetype => LinetypeTable["Continuous"];

    /// <summary>現在画層。</summary>
    public ObjectId Clayer { get; set; }

    internal T Register<T>(T obj) where T : DBObject
    {
        obj.Database = this;
        return obj;
    }

    private void Reset()
    {
        LayerTable = Register(new LayerTable());
        LinetypeTable = Register(new LinetypeTable());
        BlockTable = Register(new BlockTable());
        Layouts = Register(new DBDictionary());
    }

    /// <summary>
    /// The open mode, code page and password arguments are ignored in this stub.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        DrawingFile file;
        try
        {
            file = DrawingFile.Read(fileName);
        }
        catch (FileNotFoundException)
        {
            throw new AcadException(ErrorStatus.FileNotFound);
        }
        catch (IOException)
        {
            throw new AcadException(ErrorStatus.FileSharingViolation);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new AcadException(ErrorStatus.PermanentlyFailedReadError);
        }

        Reset();
        Load(file);
    }

    public void CloseInput(bool closeFile)
    {
    }

    /// <summary>
    /// The version argument is ignored in this stub.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version) => ToFile().Write(fileName);

    /// <summary>線種ファイル（ホストの隣）から指定の線種を読み込む。無ければ例外。</summary>
    public void LoadLineTypeFile(string linetypeName, string fileName)
    {
        // Unlike AutoCAD, which searches its support paths, this stub looks for the file only in
        // the host's folder. It keeps only the linetype's name, not its pattern.
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(path)) throw new AcadException(ErrorStatus.FileNotFound);
        var found = File.ReadLines(path)
            .Where(l => l.StartsWith('*'))
            .Select(l => l.Substring(1).Split(',')[0].Trim())
            .FirstOrDefault(n => n.Equals(linetypeName, StringComparison.OrdinalIgnoreCase));
        if (found == null) throw new AcadException(ErrorStatus.UndefinedLineType);
        if (!LinetypeTable.Has(found)) LinetypeTable.Add(new LinetypeTableRecord { Name = found });
    }

    /// <summary>まだ使われているもの（図形・現在画層・画層 0・画層の線種）を集合から外す。</summary>
    public void Purge(ObjectIdCollection ids)
    {
        // Unlike AutoCAD, this stub counts only these references as uses: the current layer, layer
        // 0, ByBlock, ByLayer and Continuous, each layer's linetype and each entity's layer. It
        // throws KeyNotFound if any of those three linetypes is missing.
        var used = new HashSet<ObjectId> { Clayer, LayerZero };
        foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
            used.Add(LinetypeTable[name]);
        foreach (LayerTableRecord layer in LayerTable.Records.Where(r => !r.IsErased))
            used.Add(layer.LinetypeObjectId);
        foreach (var block in BlockTable.Records.Cast<BlockTableRecord>().Where(b => !b.IsErased))
        {
            foreach (var entity in block.Entities.Where(e => !e.IsErased))
                used.Add(entity.LayerRecord.ObjectId);
        }

        foreach (ObjectId id in ids)
        {
            if (used.Contains(id)) ids.Remove(id);
        }
    }

    public void Dispose()
    {
    }
}
