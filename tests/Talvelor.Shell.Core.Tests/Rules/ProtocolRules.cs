using Talvelor.Shell.Core.Protocol;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Rules;

public class ProtocolRules
{
    // one line through the reader: an op (name, id), a bad line, or nothing for a blank one
    [Theory]
    [InlineData("""{"op":"a","id":7}""", "a", 7L)]
    [InlineData("""{"op":"a","id":"7"}""", "a", 0L)]          // non-numeric id is no id
    [InlineData("""{"op":5,"op":"b","id":-3}""", "b", -3L)]   // last string op wins
    [InlineData("""{"op":"a","id":1.5}""", null, 0L)]          // not a whole long
    [InlineData("""{"op":""}""", null, 0L)]
    [InlineData("""{"op":5}""", null, 0L)]
    [InlineData("""["op","a"]""", null, 0L)]
    [InlineData("""{"op":"a" """, null, 0L)]
    [InlineData("", "", 0L)]                                   // blank: neither op nor bad
    public void OpReader_ReadsOpsAndRejectsBadLines(string line, string? name, long id)
    {
        var ops = new List<Op>();
        var bad = new List<string>();
        OpReader.Read(new StringReader(line + "\n"), ops.Add, bad.Add);

        if (name == "") { Assert.Empty(ops); Assert.Empty(bad); return; }
        if (name is null) { Assert.Empty(ops); Assert.Equal([line], bad); return; }
        var op = Assert.Single(ops);
        Assert.Empty(bad);
        Assert.Equal((name, id, id != 0), (op.Name, op.Id, op.IsRequest));
    }
}
