using System.Buffers.Binary;
using System.Text;

namespace SydeVel.Core.Export;

/// <summary>
/// Re-muxes HEIF files (ISOBMFF boxes): single-image HEIC tiles into one grid image, and the encoded primary
/// image with its ICC profile, CICP primaries, Exif and an optional gain map into the exported file.
/// The gain map is an Apple-style auxiliary image of the primary, and the input, with the primary, of an
/// ISO 21496-1 'tmap' item that an 'altr' group offers as the alternative to the primary.
/// </summary>
public static class HeifGainMap
{
    const string GainMapUrn = "urn:com:apple:photo:2020:aux:hdrgainmap";

    /// <summary>An image or metadata item: its payload, properties (boxes) and references to other items.</summary>
    sealed class Item
    {
        public int Id;
        public string Type = "";
        public bool Hidden;
        public byte[] Data = [];
        public List<(byte[] Box, bool Essential)> Props = [];
        public List<(string Type, List<Item> To)> Refs = [];
    }

    /// <summary>Combines cols × rows single-image HEIC tiles (row-major) into one HEIF whose primary item is a grid of width × height.</summary>
    public static byte[] Grid(byte[][] tiles, int cols, int rows, int width, int height)
    {
        var items = new List<Item>();
        var grid = new Item { Type = "grid" };
        items.Add(grid);
        var cells = tiles.Select(t => Import(Parse(t), items)).ToList();
        foreach (var c in cells) c.Hidden = true;
        bool wide = width > 0xFFFF || height > 0xFFFF;
        grid.Data = [0, (byte)(wide ? 1 : 0), (byte)(rows - 1), (byte)(cols - 1),
            ..(wide ? [.. U32(width), .. U32(height)] : (byte[])[.. U16(width), .. U16(height)])];
        grid.Props.Add((Ispe(width, height), false));
        grid.Props.AddRange(cells[0].Props.Where(p => BoxType(p.Box) is "colr" or "pixi"));
        grid.Refs.Add(("dimg", cells));
        return Write(items, grid, null);
    }

    /// <summary>
    /// The exported HEIF: the primary image of <paramref name="baseHevc"/> with the ICC profile, an nclx box with
    /// <paramref name="cicpPrimaries"/> and an Exif item; with <paramref name="gainHevc"/> and <paramref name="meta"/>,
    /// the gain map image and the ISO 21496-1 tone-map item.
    /// </summary>
    public static byte[] Assemble(byte[] baseHevc, byte[]? gainHevc, GainMapMetadata? meta, byte[] icc, byte[]? exif, int cicpPrimaries)
    {
        var items = new List<Item>();
        var primary = Import(Parse(baseHevc), items);
        // The coded matrix and range stay as the encoder left them; without an nclx box decoders assume BT.601, full range.
        var nclx = items.SelectMany(i => i.Props).Select(p => p.Box).FirstOrDefault(b => BoxType(b) == "colr" && Ascii(b, 8) == "nclx");
        int matrix = nclx is null ? 6 : BinaryPrimitives.ReadUInt16BigEndian(nclx.AsSpan(16));
        byte range = nclx is null ? (byte)0x80 : nclx[18];
        primary.Props.RemoveAll(p => BoxType(p.Box) == "colr");
        primary.Props.Add((Box("colr", Ascii("prof"), icc), false));
        primary.Props.Add((Box("colr", Ascii("nclx"), U16(cicpPrimaries), U16(13), U16(matrix), [range]), false));
        if (exif is { Length: > 0 })
        {
            // The payload starts with the offset of the TIFF header, past any "Exif\0\0".
            int tiff = exif.AsSpan().StartsWith("Exif\0\0"u8) ? 6 : 0;
            items.Add(new Item { Type = "Exif", Data = [.. U32(tiff), .. exif], Refs = { ("cdsc", [primary]) } });
        }
        List<Item>? altr = null;
        if (gainHevc is not null && meta is not null)
        {
            var gain = Import(Parse(gainHevc), items);
            gain.Hidden = true;
            gain.Props.Add((Box("auxC", Full(0, 0), Encoding.ASCII.GetBytes(GainMapUrn + "\0")), true));
            gain.Refs.Add(("auxl", [primary]));
            var ispe = primary.Props.First(p => BoxType(p.Box) == "ispe").Box;
            var tmap = new Item { Type = "tmap", Data = [0, .. UltraHdr.IsoMetadata(meta)], Props = { (ispe, false) }, Refs = { ("dimg", [primary, gain]) } };
            items.Add(tmap);
            altr = [tmap, primary];
        }
        return Write(items, primary, altr);
    }

    /// <summary>Adds an item and the items it is derived from.</summary>
    static Item Import(Item item, List<Item> items)
    {
        items.Add(item);
        foreach (var (_, to) in item.Refs) foreach (var t in to) Import(t, items);
        return item;
    }

    // ---------- reading ----------

    /// <summary>The primary item of a HEIF file, with the items it derives from ('dimg').</summary>
    static Item Parse(byte[] f)
    {
        var metaBox = Children(f, 0, f.Length).First(b => b.Type == "meta");
        var boxes = Children(f, metaBox.Start + 4, metaBox.End).ToDictionary(b => b.Type);
        var items = new Dictionary<long, Item>();

        var iinf = boxes["iinf"];
        foreach (var e in Children(f, iinf.Start + (f[iinf.Start] == 0 ? 6 : 8), iinf.End))
        {
            int p = e.Start + 4;
            long id = Read(f, ref p, f[e.Start] >= 3 ? 4 : 2);
            items[id] = new Item { Type = Ascii(f, p + 2), Hidden = (f[e.Start + 3] & 1) != 0 };
        }

        var iloc = boxes["iloc"];
        int idat = boxes.TryGetValue("idat", out var d) ? d.Start : 0;
        {
            int p = iloc.Start, v = f[p];
            int offSize = f[p + 4] >> 4, lenSize = f[p + 4] & 15, baseSize = f[p + 5] >> 4, idxSize = v is 1 or 2 ? f[p + 5] & 15 : 0;
            p += 6;
            long count = Read(f, ref p, v < 2 ? 2 : 4);
            for (long i = 0; i < count; i++)
            {
                long id = Read(f, ref p, v < 2 ? 2 : 4);
                long method = v is 1 or 2 ? Read(f, ref p, 2) & 15 : 0;
                p += 2;
                long start = Read(f, ref p, baseSize) + (method == 1 ? idat : 0);
                var data = new MemoryStream();
                for (long e = Read(f, ref p, 2); e > 0; e--)
                {
                    p += idxSize;
                    long off = Read(f, ref p, offSize), len = Read(f, ref p, lenSize);
                    data.Write(f, (int)(start + off), (int)len);
                }
                if (items.TryGetValue(id, out var item)) item.Data = data.ToArray();
            }
        }

        var iprp = Children(f, boxes["iprp"].Start, boxes["iprp"].End);
        var ipco = iprp.First(b => b.Type == "ipco");
        var props = Children(f, ipco.Start, ipco.End).Select(b => f[b.Box..b.End]).ToList();
        foreach (var ipma in iprp.Where(b => b.Type == "ipma"))
        {
            int p = ipma.Start, v = f[p];
            bool wide = (f[p + 3] & 1) != 0;
            p += 4;
            for (long n = Read(f, ref p, 4); n > 0; n--)
            {
                var item = items[Read(f, ref p, v < 1 ? 2 : 4)];
                for (int k = f[p++]; k > 0; k--)
                {
                    long a = Read(f, ref p, wide ? 2 : 1);
                    long index = a & (wide ? 0x7FFF : 0x7F);
                    if (index > 0) item.Props.Add((props[(int)index - 1], a >> (wide ? 15 : 7) != 0));
                }
            }
        }

        if (boxes.TryGetValue("iref", out var iref))
        {
            int w = f[iref.Start] == 0 ? 2 : 4;
            foreach (var r in Children(f, iref.Start + 4, iref.End).Where(r => r.Type == "dimg"))
            {
                int p = r.Start;
                var from = items[Read(f, ref p, w)];
                var to = new List<Item>();
                for (long k = Read(f, ref p, 2); k > 0; k--) to.Add(items[Read(f, ref p, w)]);
                from.Refs.Add(("dimg", to));
            }
        }

        var pitm = boxes["pitm"];
        int q = pitm.Start + 4;
        return items[Read(f, ref q, f[pitm.Start] == 0 ? 2 : 4)];
    }

    /// <summary>The boxes in f[start..end): type, where the box starts, where its payload starts, where it ends.</summary>
    static List<(string Type, int Box, int Start, int End)> Children(byte[] f, int start, int end)
    {
        var list = new List<(string, int, int, int)>();
        while (start + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(start));
            int header = 8;
            if (size == 1) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(f.AsSpan(start + 8)); header = 16; }
            else if (size == 0) size = end - start;
            list.Add((Ascii(f, start + 4), start, start + header, (int)(start + size)));
            start += (int)size;
        }
        return list;
    }

    static long Read(byte[] f, ref int p, int bytes)
    {
        long v = 0;
        for (int i = 0; i < bytes; i++) v = v << 8 | f[p++];
        return v;
    }

    static string Ascii(byte[] f, int at) => Encoding.ASCII.GetString(f, at, 4);

    static string BoxType(byte[] box) => Ascii(box, 4);

    // ---------- writing ----------

    static byte[] Write(List<Item> items, Item primary, List<Item>? altr)
    {
        for (int i = 0; i < items.Count; i++) items[i].Id = i + 1;
        // Identical properties (the tiles' decoder configurations, sizes) are stored once.
        var props = new List<byte[]>();
        int Index(byte[] box)
        {
            int i = props.FindIndex(b => b.AsSpan().SequenceEqual(box));
            if (i < 0) { props.Add(box); i = props.Count - 1; }
            return i + 1;
        }
        var ipma = items.Where(i => i.Props.Count > 0).Select(i =>
            (byte[])[.. U16(i.Id), (byte)i.Props.Count, .. i.Props.SelectMany(p => U16(Index(p.Box) | (p.Essential ? 0x8000 : 0)))]).ToList();
        var refs = items.SelectMany(i => i.Refs.Select(r => Box(r.Type, [U16(i.Id), U16(r.To.Count), .. r.To.Select(t => U16(t.Id))]))).ToList();

        var ftyp = Box("ftyp", [Ascii("heic"), U32(0), Ascii("mif1"), Ascii("heic"), Ascii("miaf"), .. altr is null ? [] : (byte[][])[Ascii("tmap")]]);
        byte[] Meta(long mdat)
        {
            var iloc = new List<byte[]>();
            foreach (var i in items) { iloc.Add([.. U16(i.Id), 0, 0, .. U16(1), .. U32(mdat), .. U32(i.Data.Length)]); mdat += i.Data.Length; }
            return Box("meta", [Full(0, 0),
                Box("hdlr", Full(0, 0), U32(0), Ascii("pict"), new byte[13]),
                Box("pitm", Full(0, 0), U16(primary.Id)),
                Box("iinf", [Full(0, 0), U16(items.Count), .. items.Select(i => Box("infe", Full(2, i.Hidden ? 1 : 0), U16(i.Id), U16(0), Ascii(i.Type), [0]))]),
                .. refs.Count > 0 ? [Box("iref", [Full(0, 0), .. refs])] : (byte[][])[],
                Box("iprp", Box("ipco", [.. props]), Box("ipma", [Full(0, 1), U32(ipma.Count), .. ipma])),
                Box("iloc", [Full(0, 0), [0x44, 0x00], U16(items.Count), .. iloc]),
                .. altr is null ? [] : (byte[][])[Box("grpl", Box("altr", [Full(0, 0), U32(items.Count + 1), U32(altr.Count), .. altr.Select(a => U32(a.Id))]))]]);
        }
        int metaLength = Meta(0).Length;
        return [.. ftyp, .. Meta(ftyp.Length + metaLength + 8), .. Box("mdat", [.. items.Select(i => i.Data)])];
    }

    static byte[] Box(string type, params ReadOnlySpan<byte[]> parts)
    {
        int length = 8;
        foreach (var p in parts) length += p.Length;
        var box = new byte[length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        int o = 8;
        foreach (var p in parts) { p.CopyTo(box, o); o += p.Length; }
        return box;
    }

    static byte[] Ispe(int width, int height) => Box("ispe", Full(0, 0), U32(width), U32(height));
    static byte[] Full(int version, int flags) => [(byte)version, (byte)(flags >> 16), (byte)(flags >> 8), (byte)flags];
    static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];
    static byte[] U32(long v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
}
