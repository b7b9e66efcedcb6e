/*
 * Stand-in for AutoCAD (not AutoCAD itself): the stand-in's own drawing file, plain JSON, that
 * it reads and writes where AutoCAD reads and writes a .dwg. Layers (lock, colour, linetype,
 * lineweight), linetypes, blocks with their entities (viewports also with scale, centres and
 * frozen layers), layouts (name, tab order, block) and the current layer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

internal sealed class DrawingFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string Clayer { get; set; } = "0";

    public List<string> Linetypes { get; set; } = new();

    public List<LayerData> Layers { get; set; } = new();

    public List<BlockData> Blocks { get; set; } = new();

    public List<LayoutData> Layouts { get; set; } = new();

    public static DrawingFile Read(string path) =>
        JsonSerializer.Deserialize<DrawingFile>(File.ReadAllText(path), Json)
        ?? throw new JsonException("empty drawing");

    public void Write(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    internal sealed class LayerData
    {
        public string Name { get; set; } = "0";
        public short Color { get; set; } = 7;
        public string Linetype { get; set; } = "Continuous";
        public int Lineweight { get; set; } = (int)LineWeight.ByLineWeightDefault;
        public bool Locked { get; set; }
    }

    internal sealed class BlockData
    {
        public string Name { get; set; } = "*Model_Space";
        public bool Xref { get; set; }
        public List<EntityData> Entities { get; set; } = new();
    }

    /// <summary>図形。type が VIEWPORT のときだけ scale・viewCenter・center・frozen を持つ。</summary>
    internal sealed class EntityData
    {
        public string Type { get; set; } = "LINE";
        public string Layer { get; set; } = "0";
        public double? Scale { get; set; }
        public double[] ViewCenter { get; set; }
        public double[] Center { get; set; }
        public List<string> Frozen { get; set; }
    }

    internal sealed class LayoutData
    {
        public string Name { get; set; } = "Model";
        public int TabOrder { get; set; }
        public string Block { get; set; } = "*Model_Space";
    }
}

public sealed partial class Database
{
    /// <summary>図面ファイルの内容を組み立てる。画層 0・既定の線種・モデル空間は無くても作る。</summary>
    private void Load(DrawingFile file)
    {
        foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }.Concat(file.Linetypes))
        {
            if (!LinetypeTable.Has(name)) LinetypeTable.Add(new LinetypeTableRecord { Name = name });
        }

        if (!file.Layers.Any(l => l.Name == "0")) file.Layers.Insert(0, new DrawingFile.LayerData());
        foreach (var l in file.Layers)
        {
            LayerTable.Add(new LayerTableRecord
            {
                Name = l.Name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, l.Color),
                LinetypeObjectId = LinetypeTable.Has(l.Linetype) ? LinetypeTable[l.Linetype] : ContinuousLinetype,
                LineWeight = (LineWeight)l.Lineweight,
                IsLocked = l.Locked,
            });
        }

        if (!file.Blocks.Any(b => b.Name == "*Model_Space")) file.Blocks.Insert(0, new DrawingFile.BlockData());
        foreach (var b in file.Blocks)
        {
            var block = new BlockTableRecord { Name = b.Name, IsFromExternalReference = b.Xref };
            BlockTable.Add(block);
            foreach (var e in b.Entities)
            {
                if (!LayerTable.Has(e.Layer)) LayerTable.Add(new LayerTableRecord { Name = e.Layer, LinetypeObjectId = ContinuousLinetype });
                Entity entity = e.Type == "VIEWPORT"
                    ? new Viewport
                    {
                        TypeName = e.Type,
                        CustomScale = e.Scale ?? 1.0,
                        ViewCenter = new Point2d(e.ViewCenter?[0] ?? 0, e.ViewCenter?[1] ?? 0),
                        CenterPoint = new Point3d(e.Center?[0] ?? 0, e.Center?[1] ?? 0, 0),
                    }
                    : new Entity { TypeName = e.Type };
                block.Append(entity);
                entity.Layer = e.Layer;
                if (entity is Viewport vp)
                {
                    foreach (var f in (e.Frozen ?? new()).Where(LayerTable.Has)) vp.Frozen.Add(LayerTable[f]);
                }
            }
        }

        if (!file.Layouts.Any(l => l.Block == "*Model_Space")) file.Layouts.Insert(0, new DrawingFile.LayoutData());
        foreach (var l in file.Layouts)
        {
            Layouts.Items.Add(Register(new Layout { LayoutName = l.Name, TabOrder = l.TabOrder, BlockTableRecordId = BlockTable[l.Block] }));
        }

        Clayer = LayerTable.Has(file.Clayer) ? LayerTable[file.Clayer] : LayerZero;
    }

    /// <summary>消去されていないものだけを図面ファイルの形にする。</summary>
    private DrawingFile ToFile()
    {
        static string NameOf(ObjectId id) => (id.Object as SymbolTableRecord)?.Name;

        return new DrawingFile
        {
            Clayer = NameOf(Clayer) ?? "0",
            Linetypes = LinetypeTable.Records.Where(r => !r.IsErased).Select(r => r.Name).ToList(),
            Layers = LayerTable.Records.Where(r => !r.IsErased).Cast<LayerTableRecord>().Select(r => new DrawingFile.LayerData
            {
                Name = r.Name,
                Color = r.Color.ColorIndex,
                Linetype = NameOf(r.LinetypeObjectId) ?? "Continuous",
                Lineweight = (int)r.LineWeight,
                Locked = r.IsLocked,
            }).ToList(),
            Blocks = BlockTable.Records.Where(r => !r.IsErased).Cast<BlockTableRecord>().Select(b => new DrawingFile.BlockData
            {
                Name = b.Name,
                Xref = b.IsFromExternalReference,
                Entities = b.Entities.Where(e => !e.IsErased).Select(e => e is Viewport vp
                    ? new DrawingFile.EntityData
                    {
                        Type = e.TypeName,
                        Layer = e.Layer,
                        Scale = vp.CustomScale,
                        ViewCenter = new[] { vp.ViewCenter.X, vp.ViewCenter.Y },
                        Center = new[] { vp.CenterPoint.X, vp.CenterPoint.Y },
                        Frozen = vp.Frozen.Where(f => !f.IsErased).Select(NameOf).ToList(),
                    }
                    : new DrawingFile.EntityData { Type = e.TypeName, Layer = e.Layer }).ToList(),
            }).ToList(),
            Layouts = Layouts.Items.Where(i => !i.IsErased).Cast<Layout>().Select(l => new DrawingFile.LayoutData
            {
                Name = l.LayoutName,
                TabOrder = l.TabOrder,
                Block = NameOf(l.BlockTableRecordId),
            }).ToList(),
        };
    }
}
