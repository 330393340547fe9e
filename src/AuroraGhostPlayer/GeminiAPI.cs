using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace AuroraGhostPlayer;

/// <summary>
/// Client of the generative-language (Gemini) HTTP API at the configured endpoint. It keeps the
/// system prompt and a short chat history, and asks the model for one chat line at a time. With
/// no API key it is unavailable, and the controller falls back to its canned lines. A failed
/// request hands null to the callback.
/// </summary>
public static class GeminiAPI
{
    /// <summary>
    /// At most one request every 4 seconds (15 a minute, the API's free-tier rate), and never
    /// two at once.
    /// </summary>
    private const float MinSecondsBetweenRequests = 4f;
    /// <summary>Chat lines kept as context for the model; older ones are dropped.</summary>
    private const int MaxHistory = 20;

    private const string RoleUser = "user";
    private const string RoleModel = "model";

    private static string _systemPrompt = "";
    private static readonly List<KeyValuePair<string, string>> _history = new List<KeyValuePair<string, string>>();
    private static float _lastRequestTime = -9999f;
    private static bool _requestInFlight;

    public static bool IsApiAvailable =>
        !string.IsNullOrWhiteSpace(Plugin.ApiKey?.Value) &&
        !string.IsNullOrWhiteSpace(Plugin.ApiEndpoint?.Value) &&
        !string.IsNullOrWhiteSpace(Plugin.ApiModel?.Value);

    public static bool CanSendNow() =>
        !_requestInFlight && Time.realtimeSinceStartup - _lastRequestTime >= MinSecondsBetweenRequests;

    public static void SetSystemPrompt(string prompt)
    {
        _systemPrompt = prompt ?? "";
    }

    /// <summary>
    /// Records a player's chat line as context, whether or not a reply is asked for.
    /// </summary>
    public static void AddUserMessage(string playerName, string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        AddToHistory(RoleUser, string.IsNullOrEmpty(playerName) ? message : playerName + ": " + message);
    }

    /// <summary>
    /// Asks for a reply to the chat so far. The reply joins the history as the ghost's own line.
    /// </summary>
    public static IEnumerator SendMessage(string message, Action<string> onResponse)
    {
        // OnPlayerChat has normally recorded the line already; it is only added if it isn't the
        // latest one.
        if (!string.IsNullOrEmpty(message) && !LastLineIs(RoleUser, message))
            AddToHistory(RoleUser, message);

        JArray contents = BuildContents(null);
        yield return Request(contents, reply =>
        {
            if (!string.IsNullOrEmpty(reply)) AddToHistory(RoleModel, reply);
            onResponse?.Invoke(reply);
        });
    }

    /// <summary>
    /// Asks for a line of the ghost's own (a greeting or idle chat) following the given
    /// instruction, with the chat so far as context. The instruction is not kept; the line is.
    /// </summary>
    public static IEnumerator GenerateIdleMessage(string prompt, Action<string> onResponse)
    {
        JArray contents = BuildContents(prompt);
        yield return Request(contents, reply =>
        {
            if (!string.IsNullOrEmpty(reply)) AddToHistory(RoleModel, reply);
            onResponse?.Invoke(reply);
        });
    }

    private static IEnumerator Request(JArray contents, Action<string> onDone)
    {
        if (!IsApiAvailable || contents.Count == 0)
        {
            onDone?.Invoke(null);
            yield break;
        }

        _requestInFlight = true;
        _lastRequestTime = Time.realtimeSinceStartup;
        string reply = null;
        try
        {
            string url = Plugin.ApiEndpoint.Value.Trim().TrimEnd('/') + "/models/" + Plugin.ApiModel.Value.Trim() + ":generateContent";
            var body = new JObject
            {
                ["contents"] = contents,
                ["generationConfig"] = new JObject { ["temperature"] = 0.9, ["maxOutputTokens"] = 80 }
            };
            if (!string.IsNullOrEmpty(_systemPrompt))
                body["system_instruction"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = _systemPrompt }) };

            using (var req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("x-goog-api-key", Plugin.ApiKey.Value.Trim());

                yield return req.SendWebRequest();

                if (req.result == UnityWebRequest.Result.Success)
                {
                    reply = ParseReply(req.downloadHandler.text);
                    if (reply == null) Plugin.Log?.LogWarning("[GeminiAPI] Response had no text.");
                }
                else
                {
                    Plugin.Log?.LogWarning($"[GeminiAPI] Request failed: {req.error} {req.downloadHandler?.text}");
                }
            }
        }
        finally
        {
            _requestInFlight = false;
        }
        onDone?.Invoke(reply);
    }

    /// <summary>
    /// The first candidate's text, cut to its first non-empty line without wrapping quotes. Null
    /// when there is none.
    /// </summary>
    private static string ParseReply(string json)
    {
        try
        {
            var parts = JObject.Parse(json)["candidates"]?[0]?["content"]?["parts"] as JArray;
            if (parts == null) return null;
            var sb = new StringBuilder();
            foreach (var part in parts) sb.Append((string)part["text"]);
            foreach (string line in sb.ToString().Split('\n'))
            {
                string text = line.Trim().Trim('"').Trim();
                if (text.Length > 0) return text;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"[GeminiAPI] Could not read response: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// The history as API turns, consecutive lines of one side merged into one turn and
    /// starting with a user turn; an instruction, if given, ends it as a user line.
    /// </summary>
    private static JArray BuildContents(string instruction)
    {
        var lines = new List<KeyValuePair<string, string>>(_history);
        if (!string.IsNullOrEmpty(instruction)) lines.Add(new KeyValuePair<string, string>(RoleUser, instruction));

        var contents = new JArray();
        string role = null;
        var text = new StringBuilder();
        foreach (var line in lines)
        {
            if (role == null && line.Key != RoleUser) continue;
            if (line.Key != role && role != null)
            {
                contents.Add(Turn(role, text.ToString()));
                text.Clear();
            }
            role = line.Key;
            if (text.Length > 0) text.Append('\n');
            text.Append(line.Value);
        }
        if (role != null) contents.Add(Turn(role, text.ToString()));
        return contents;
    }

    private static JObject Turn(string role, string text) =>
        new JObject { ["role"] = role, ["parts"] = new JArray(new JObject { ["text"] = text }) };

    private static bool LastLineIs(string role, string message)
    {
        if (_history.Count == 0) return false;
        var last = _history[_history.Count - 1];
        return last.Key == role && last.Value.EndsWith(message, StringComparison.Ordinal);
    }

    private static void AddToHistory(string role, string text)
    {
        _history.Add(new KeyValuePair<string, string>(role, text));
        while (_history.Count > MaxHistory) _history.RemoveAt(0);
    }
}
