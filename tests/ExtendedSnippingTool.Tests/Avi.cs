using System.IO;
using System.Text;

namespace ExtendedSnippingTool.Tests;

/// <summary>Reads back what the recorder wrote, checking the RIFF, movi and idx1 sizes on the way.</summary>
public sealed class Avi
{
    readonly byte[] _bytes;

    public Avi(string path)
    {
        _bytes = File.ReadAllBytes(path);
        Assert.Equal("RIFF", Fourcc(0));
        Assert.Equal(_bytes.Length - 8, Int(4));
        // avih follows "RIFF" size "AVI " "LIST" size "hdrl" and its own code and size.
        Width = Int(24 + 8 + 32);
        Height = Int(24 + 8 + 36);
        Frames = Int(24 + 8 + 16);
        var movi = 20 + Int(16);
        Assert.Equal("movi", Fourcc(movi + 8));
        var moviEnd = movi + 8 + Int(movi + 4);
        for (var at = movi + 12; at < moviEnd; at += 8 + Int(at + 4) + (Int(at + 4) & 1))
            Chunks.Add((Fourcc(at), _bytes.Skip(at + 8).Take(Int(at + 4)).ToArray()));
        Assert.Equal("idx1", Fourcc(moviEnd));
        for (var at = moviEnd + 8; at < moviEnd + 8 + Int(moviEnd + 4); at += 16) Index.Add(Fourcc(at));
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Total frames as avih states them.</summary>
    public int Frames { get; }
    public List<(string Fourcc, byte[] Data)> Chunks { get; } = new();
    public List<string> Index { get; } = new();

    /// <summary>The header chunk that starts with the code, e.g. the second "strh".</summary>
    public int Find(string fourcc, int nth = 1)
    {
        var at = -1;
        for (var i = 0; i < nth; i++) at = IndexOf(fourcc, at + 1);
        return at;
    }

    int IndexOf(string fourcc, int from)
    {
        for (var at = from; at < _bytes.Length - 4; at++)
            if (Fourcc(at) == fourcc) return at;
        return -1;
    }

    public string Fourcc(int at) => Encoding.ASCII.GetString(_bytes, at, 4);
    public int Int(int at) => BitConverter.ToInt32(_bytes, at);
    public short Short(int at) => BitConverter.ToInt16(_bytes, at);
}
