/*
 * Pins the JSON-RPC framing helpers and the per-store naming with exact expected strings.
 * McpFraming is checked for building single-line, newline-terminated requests and for pulling tool
 * text or errors out of one response line. StorePaths is checked for turning any spelling of one
 * store path into the same 16-hex-digit key, and for building the mutex and event names from that
 * key.
 */
using System.Text.Json.Nodes;
using MusterServer.Core;

namespace MusterServer.Tests;

public class McpFramingTests
{
    [Fact]
    public void RequestsAreOneLineEachAndLeaveNullParamsOut()
    {
        // With null params, the params member must be left out entirely, so the frame holds only
        // jsonrpc, id and method, then one newline.
        var frame = McpFraming.BuildRequest(3, "initialize", null!);
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"initialize\"}\n", frame);
        var call = McpFraming.BuildToolCall(4, "record_read", new JsonObject { ["query"] = "a\nb" });
        // The newline inside the query has to be escaped in the JSON, so the only raw newline is
        // the terminator at the last index.
        Assert.Equal(call.Length - 1, call.IndexOf('\n'));
        var p = JsonNode.Parse(call)!["params"]!;
        Assert.Equal("record_read", p["name"]!.GetValue<string>());
        Assert.Equal("a\nb", p["arguments"]!["query"]!.GetValue<string>());
    }

    [Fact]
    public void ToolTextIsTheFirstContentItemsText()
    {
        // Only the first content item counts, and its text comes back as the raw string, not
        // parsed, even though it is JSON.
        Assert.Equal("{}", McpFraming.ExtractToolText("{\"result\":{\"content\":[{\"text\":\"{}\"},{\"text\":\"x\"}]}}"));
    }

    [Fact]
    public void AnErrorMemberWinsWithItsMessageOrUnknown()
    {
        // The error member is checked before result, so a result beside it does not hide the
        // error.
        var e = Assert.Throws<InvalidOperationException>(() =>
            McpFraming.ExtractToolText("{\"error\":{\"message\":\"unknown record: x\"},\"result\":{\"content\":[{\"text\":\"{}\"}]}}"));
        Assert.Equal("MCP error: unknown record: x", e.Message);
        // An error object with no message falls back to the word unknown.
        e = Assert.Throws<InvalidOperationException>(() => McpFraming.ExtractToolText("{\"error\":{}}"));
        Assert.Equal("MCP error: unknown", e.Message);
    }

    [Theory]
    [InlineData("{\"result\":{}}")]
    [InlineData("{\"result\":{\"content\":[]}}")]
    [InlineData("{\"result\":{\"content\":[{\"type\":\"text\"}]}}")]
    public void MissingContentOrTextThrows(string line)
    {
        // Missing content, an empty content array and an item without text are data faults, a
        // different exception type from a server error.
        Assert.Throws<InvalidDataException>(() => McpFraming.ExtractToolText(line));
    }

    [Fact]
    public void ErrorResultsAreTheErrorMemberOrIsError()
    {
        Assert.True(McpFraming.IsErrorResult("{\"error\":{\"message\":\"x\"}}"));
        Assert.True(McpFraming.IsErrorResult("{\"result\":{\"isError\":true}}"));
        Assert.False(McpFraming.IsErrorResult("{\"result\":{\"content\":[]}}"));
        Assert.False(McpFraming.IsErrorResult("{}"));
    }
}

public class StorePathsTests
{
    [Fact]
    public void OneKeyPerStoreWhateverItsSpelling()
    {
        var store = Path.Combine(Path.GetTempPath(), "MusterKeys", "store.json");
        var key = StorePaths.InstanceKey(store);
        Assert.Matches("^[0-9A-F]{16}$", key);
        // This changes the process-wide working directory, which is safe to rely on only because
        // Fixtures turns off parallel test runs.
        Environment.CurrentDirectory = Path.GetTempPath();
        Assert.Equal(key, StorePaths.InstanceKey(Path.Combine("MusterKeys", "store.json")));
        // Case is ignored, so an uppercased path keys the same store.
        Assert.Equal(key, StorePaths.InstanceKey(store.ToUpperInvariant()));
        Assert.NotEqual(key, StorePaths.InstanceKey(Path.Combine(Path.GetTempPath(), "Other", "store.json")));
        Assert.Equal("PelraNorMuster-" + key, StorePaths.MutexName(store));
        Assert.Equal("PelraNorMusterShow-" + key, StorePaths.ShowEventName(store));
    }
}
