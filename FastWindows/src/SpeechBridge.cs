using System.Text.Json.Nodes;
using Fast.Core.Util;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace Fast.Windows;

/// <summary>
/// Browser speech recognition on Windows, backed by Microsoft's speech platform. Interim
/// and final results stream back as events; a terminal "end" always closes the session.
/// </summary>
internal sealed class SpeechBridge
{
    private const string Tag = "Speech";

    // Windows privacy and capability failures for speech and microphone use.
    private const int PrivacyNotAccepted = unchecked((int) 0x80045509);
    private const int AccessDenied = unchecked((int) 0x80070005);
    private const int NoAudioDevice = unchecked((int) 0x8004503A);

    private readonly Action<JsonObject> send;
    private SpeechRecognizer? _recognizer;
    private IAsyncOperation<SpeechRecognitionResult>? _listening;
    /// <summary>
    /// Id of the newest start; a stop or abort carrying any other id is ignored.
    /// </summary>
    private long _id;
    /// <summary>
    /// Set by a stop or abort for the newest start that came before its recognition began.
    /// </summary>
    private bool _halted;

    public SpeechBridge(Action<JsonObject> send) => this.send = send;

    public async Task Handle(JsonObject message)
    {
        // A message without an id is treated as id 0.
        long id = message["id"]?.GetValue<long>() ?? 0;
        switch (message["action"]?.GetValue<string>())
        {
            case "start":
                await this.Start(id, message["lang"]?.GetValue<string>() ?? "");
                break;
            case "stop":
                // Before recognition has begun there is nothing to stop yet; Start ends the session.
                if (id == this._id) this._halted = this._recognizer is null;
                if (id == this._id && this._recognizer is { } active)
                {
                    // If stopping fails, the pending recognition is cancelled instead, so the
                    // session still reaches its end.
                    try { await active.StopRecognitionAsync(); }
                    catch { this._listening?.Cancel(); }
                }
                break;
            case "abort":
                // Cancelling makes the awaited result throw OperationCanceledException, so no
                // final is sent, only end.
                if (id == this._id) this._halted = this._listening is null;
                if (id == this._id && this._listening is { } pending) pending.Cancel();
                break;
        }
    }

    private async Task Start(long id, string lang)
    {
        // A new listen preempts the prior one (web SpeechRecognition allows only one active).
        this._listening?.Cancel();
        // Claimed before any await, so a superseded session's finally block sees a different id
        // and leaves the newer session's fields alone.
        this._id = id;
        this._halted = false;
        SpeechRecognizer? recognizer = null;
        try
        {
            Language? language = Language(lang);
            // Returning inside try still runs the finally block, so this error is always followed
            // by end.
            if (language == null) { this.Emit(id, "error", error: "language-not-supported"); return; }

            recognizer = new SpeechRecognizer(language);
            recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(
                SpeechRecognitionScenario.Dictation, "dictation"));
            recognizer.Timeouts.InitialSilenceTimeout = TimeSpan.FromSeconds(6);
            recognizer.Timeouts.EndSilenceTimeout = TimeSpan.FromSeconds(1.2);
            // The handler captures this call's id, so interim text stays tagged with its own
            // session even after a newer start.
            recognizer.HypothesisGenerated += (c, e) =>
                this.Emit(id, "interim", e.Hypothesis.Text);

            var compiled = await recognizer.CompileConstraintsAsync();
            if (compiled.Status != SpeechRecognitionResultStatus.Success)
            {
                this.Emit(id, "error", error: "language-not-supported");
                return;
            }
            // A stop, an abort or a newer start that came while the constraints compiled ends
            // this session before it listens.
            if (this._halted || this._id != id) return;

            this._recognizer = recognizer;
            this.Emit(id, "start");
            // Stored before awaiting so that abort, stop or a newer start can cancel it.
            this._listening = recognizer.RecognizeAsync();
            SpeechRecognitionResult result = await this._listening;
            // Silence or a blank result sends no final event; the session just ends.
            if (result.Status == SpeechRecognitionResultStatus.Success && !string.IsNullOrWhiteSpace(result.Text))
                this.Emit(id, "final", result.Text);
        }
        catch (OperationCanceledException) { /* stop/abort or superseded */ }
        catch (Exception e) { this.Emit(id, "error", error: Explain(e)); }
        finally
        {
            // Only the session still owning the slot may clear it (a newer listen may own it).
            if (this._id == id)
            {
                this._recognizer = null;
                this._listening = null;
            }
            // The local recognizer belongs to this call alone, so it is disposed even when another
            // session now owns the slot.
            recognizer?.Dispose();
            this.Emit(id, "end");
        }
    }

    /// <summary>
    /// Exact BCP-47 tag from the renderer's SpeechRecognition.lang, falling back to the
    /// first supported language with the same base language.
    /// </summary>
    private static Language? Language(string tag)
    {
        var supported = SpeechRecognizer.SupportedTopicLanguages;
        // A tag like "en-GB" gives base "en"; if only "en-US" is supported, the fallback picks it.
        // Both matches ignore case.
        string baseTag = tag.Split('-')[0];
        return supported.FirstOrDefault(l => l.LanguageTag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            ?? supported.FirstOrDefault(l => l.LanguageTag.Split('-')[0]
                .Equals(baseTag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Platform errors map onto WebSpeech's error vocabulary; the privacy and microphone
    /// permission failures also open their Windows Settings pages so the user can fix the
    /// grant immediately instead of hitting the same wall on the next click.
    /// </summary>
    private static string Explain(Exception error)
    {
        Log.Warn(Tag, "Speech recognition failed", error);
        // An UnauthorizedAccessException without one of these codes still maps to not-allowed;
        // everything else is reported as network.
        switch (error.HResult)
        {
            case NoAudioDevice:
                return "audio-capture";
            case PrivacyNotAccepted:
                OpenSettings("ms-settings:privacy-speech");
                return "service-not-allowed";
            case AccessDenied:
                OpenSettings("ms-settings:privacy-microphone");
                return "not-allowed";
            default:
                return error is UnauthorizedAccessException ? "not-allowed" : "network";
        }
    }

    private static void OpenSettings(string page)
    {
        // Shell execution is needed to open an ms-settings: URI. Failures are ignored so the error
        // still reaches the page.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }); }
        catch { }
    }

    private void Emit(long id, string name, string? text = null, string? error = null)
    {
        var message = new JsonObject { ["type"] = "speech", ["id"] = id, ["event"] = name };
        if (text != null) message["text"] = text;
        if (error != null) message["error"] = error;
        this.send(message);
    }
}
