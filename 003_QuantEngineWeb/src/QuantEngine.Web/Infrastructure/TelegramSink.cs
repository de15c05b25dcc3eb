/*
 * Serilog sink that forwards Error and Fatal events to a Telegram chat through the Bot API
 * sendMessage method. Emit builds a Markdown text holding the timestamp, level, rendered message
 * and exception message, escaping the free text. It then posts that text as JSON through one
 * static HttpClient. The post is started without being awaited, so Emit returns at once and a
 * failed send does not reach the logging pipeline.
 */
using Serilog.Core;
using Serilog.Events;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace QuantEngine.Web.Infrastructure;

public class TelegramSink : ILogEventSink
{
    private readonly string _botToken;
    private readonly string _chatId;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// One static client is shared by every sink instance instead of creating a client per event.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();

    public TelegramSink(string botToken, string chatId, string apiBaseUrl = "https://api.telegram.org")
    {
        _botToken = botToken;
        _chatId = chatId;
        _apiBaseUrl = apiBaseUrl;
    }

    public void Emit(LogEvent logEvent)
    {
        // LogEventLevel orders Verbose up to Fatal, so this passes only Error and Fatal events.
        if (logEvent.Level >= LogEventLevel.Error)
        {
            var sb = new StringBuilder();
            sb.AppendLine("🚨 **QuantEngine Error Log**");
            sb.AppendLine($"• Timestamp: {logEvent.Timestamp:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"• Level: {logEvent.Level}");
            sb.AppendLine($"• Message: {EscapeMarkdown(logEvent.RenderMessage())}");
            if (logEvent.Exception != null)
            {
                sb.AppendLine($"• Exception: {EscapeMarkdown(logEvent.Exception.Message)}");
            }

            try
            {
                var payload = new
                {
                    chat_id = _chatId,
                    text = sb.ToString(),
                    parse_mode = "Markdown"
                };
                // JsonSerializer keeps the anonymous members' names, so chat_id, text and
                // parse_mode arrive exactly as the Bot API field names.
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // The bot token sits in the URL path as the Bot API expects. The returned task is
                // discarded, so the catch only sees exceptions thrown before the task exists, and
                // the HTTP status is never checked.
                HttpClient.PostAsync($"{_apiBaseUrl}/bot{_botToken}/sendMessage", content);
            }
            catch { }
        }
    }

    // Telegram's legacy Markdown mode takes _ * ` [ as entity marks unless they are escaped with a backslash.
    private static string EscapeMarkdown(string text) =>
        text.Replace("_", "\\_").Replace("*", "\\*").Replace("`", "\\`").Replace("[", "\\[");
}
