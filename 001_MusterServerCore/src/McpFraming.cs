using System;
using System.IO;
using System.Text.Json.Nodes;

namespace MusterServer.Core;

/// <summary>
/// MCP stdio framing: one JSON-RPC request per LF-terminated line,
/// one response per line, id-correlated.
/// </summary>
public static class McpFraming
{
    /// <summary>
    /// Builds one frame. The trailing LF ends the request, so a reader that splits on newlines gets
    /// exactly one request per line.
    /// </summary>
    public static string BuildRequest(int id, string method, JsonObject parameters)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        // A null parameters object leaves the params member out entirely, rather than sending it
        // as JSON null.
        if (parameters != null) request["params"] = parameters;
        // ToJsonString writes compact JSON with newlines in strings escaped, so the appended LF is
        // the only line break in the frame.
        return request.ToJsonString() + "\n";
    }

    /// <summary>tools/call request carrying the tool name and its arguments.</summary>
    public static string BuildToolCall(int id, string tool, JsonObject arguments)
    {
        return BuildRequest(id, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments });
    }

    /// <summary>Tool-domain text of a response line; throws when the exchange failed.</summary>
    public static string ExtractToolText(string responseLine)
    {
        JsonObject response = JsonNode.Parse(responseLine)?.AsObject()
            ?? throw new InvalidDataException("empty MCP response frame");
        // An error member wins over any result. Its message, or "unknown" when it has none,
        // becomes the exception text.
        if (response["error"] is JsonObject error)
            throw new InvalidOperationException("MCP error: " + (error["message"]?.GetValue<string>() ?? "unknown"));
        JsonArray content = response["result"]?["content"]?.AsArray()
            ?? throw new InvalidDataException("MCP response carries no content");
        if (content.Count == 0) throw new InvalidDataException("MCP response carries no content");
        // Only the first content item is read, and any further items are ignored.
        return content[0]?["text"]?.GetValue<string>()
            ?? throw new InvalidDataException("MCP content carries no text");
    }

    /// <summary>
    /// True for a JSON-RPC error or for a tool result flagged isError. A missing result simply
    /// gives false.
    /// </summary>
    public static bool IsErrorResult(string responseLine)
    {
        JsonObject response = JsonNode.Parse(responseLine)?.AsObject();
        return response?["result"]?["isError"]?.GetValue<bool>() == true || response?["error"] != null;
    }
}
