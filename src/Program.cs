/*
 * Runs as a one-shot child process that reads one length-prefixed JSON request and a raw audio
 * payload from standard input. It hands the work to Windows speech recognition or the on-device
 * language model and writes length-prefixed JSON frames to standard output. Main parses the frame,
 * then passes the request, the audio bytes and an optional partial-result callback to Execute,
 * which branches on command and provider. Identity and capability probes run without
 * authorization, but every later command first passes the native authorization check. Failures
 * travel as exception messages, which Main turns into short error codes in a failure frame.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Windows.AI;
using Microsoft.Windows.AI.Speech;
using Microsoft.Windows.AI.Text;

static class Program {
  /// <summary>
  /// The native entry point returns a pointer to a UTF-8 error message, or null when the token and
  /// account are accepted.
  /// </summary>
  [DllImport("belvarex-runtime-authorization", EntryPoint = "belvarex_authorize_native", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
  static extern IntPtr AuthorizeNative(string token, string account);

  static Program() {
    // Loads the authorization library only from the application's own directory. Returning
    // IntPtr.Zero for any other name leaves that name to default resolution.
    NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, (name, _, _) =>
      name == "belvarex-runtime-authorization"
        ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "belvarex-runtime-authorization.dll"))
        : IntPtr.Zero);
  }

  /// <summary>
  /// Missing or non-string token and account fields become empty strings, so the native verifier
  /// decides on them. Failure to load the library or find its entry point becomes one shared error
  /// code.
  /// </summary>
  static void RequireAuthorization(JsonElement request) {
    var token = request.TryGetProperty("runtimeAuthorization", out var tokenValue) && tokenValue.ValueKind == JsonValueKind.String
      ? tokenValue.GetString() ?? "" : "";
    var account = request.TryGetProperty("runtimeAccount", out var accountValue) && accountValue.ValueKind == JsonValueKind.String
      ? accountValue.GetString() ?? "" : "";
    if (token.Length > 512 || account.Length > 64) throw new Exception("localAuthorizationInvalid");
    try {
      // A non-null message means rejection and becomes the exception message, which Main forwards
      // as the error code when it is plain letters.
      var error = Marshal.PtrToStringUTF8(AuthorizeNative(token, account));
      if (error != null) throw new Exception(error);
    } catch (DllNotFoundException) {
      throw new Exception("localAuthorizationVerifierUnavailable");
    } catch (EntryPointNotFoundException) {
      throw new Exception("localAuthorizationVerifierUnavailable");
    } catch (BadImageFormatException) {
      throw new Exception("localAuthorizationVerifierUnavailable");
    }
  }

  /// <summary>
  /// GetProperty throws on a missing key and GetString throws on a non-string value. Those messages
  /// contain spaces, so Main reports them as the generic code rather than invalidRequest.
  /// </summary>
  static string Text(JsonElement r, string key, int max = 64000) {
    var value = r.GetProperty(key).GetString() ?? "";
    if (value.Length > max) throw new Exception("invalidRequest");
    return value;
  }

  /// <summary>
  /// Lists culture names of the installed legacy recognizers, such as "en-US", and returns an empty
  /// array if enumeration fails.
  /// </summary>
  static string[] LegacyLanguages() {
    try {
      return SpeechRecognitionEngine.InstalledRecognizers().Select(x =>
        x.Culture.Name).ToArray();
    } catch {
      return [];
    }
  }

  /// <summary>
  /// Returns the enum name, such as "Ready", which callers compare as a string.
  /// </summary>
  static string Ready(Func<AIFeatureReadyState> probe) {
    try {
      return probe().ToString();
    } catch {
      return "Unavailable";
    }
  }

  static async Task<string> ReadyAsync(Func<AIFeatureReadyState> probe) {
    try {
      // After 10 seconds the probe is reported as "Unavailable", but the background probe itself
      // is not stopped.
      return await Task.Run(() => Ready(probe)).WaitAsync(TimeSpan.FromSeconds(10));
    } catch {
      return "Unavailable";
    }
  }

  static async Task<object> Execute(
    JsonElement request,
    byte[] audio,
    Action<string>? partial = null
  ) {
    var command = Text(request, "command", 64);
    // Outside a packaged context, reading Package.Current throws, and the response carries ok
    // false with that exception's HResult.
    if (command == "diagnoseIdentity") {
      try {
        return new { ok = true, packageFamilyName = Windows.ApplicationModel.Package.Current.Id.FamilyName };
      } catch (Exception error) {
        return new { ok = false, hresult = error.HResult };
      }
    }
    if (command == "capabilities") {
      // All three probes start before any await, so they run concurrently and the command waits
      // about 10 seconds at most.
      var speechTask = ReadyAsync(SpeechRecognitionModel.GetReadyState);
      var translationTask = ReadyAsync(LanguageModel.GetReadyState);
      var languagesTask = Task.Run(LegacyLanguages);
      var speech = await speechTask;
      var translation = await translationTask;
      string[] legacy;
      try {
        legacy = await languagesTask.WaitAsync(TimeSpan.FromSeconds(10));
      } catch {
        legacy = [];
      }
      return new { speech, translation, legacySpeechLocales = legacy, schemaVersion = 1 };
    }
    // Every command below this point requires authorization.
    RequireAuthorization(request);
    if (command == "diagnoseSpeech") {
      // The using declarations dispose the model before the libraries, in reverse order of
      // creation.
      using var libraries = SpeechModelLibraries.Open();
      var created = await SpeechRecognitionModel.TryCreateAsync();
      using var model = created.SpeechModel;
      return new {
        state = Ready(SpeechRecognitionModel.GetReadyState),
        canCreate = model != null,
        errorType = created.ExtendedError?.GetType().Name,
        hresult = created.ExtendedError?.HResult
      };
    }
    var provider = Text(request, "provider", 64);
    // Installs the requested model, then repeats the authorization check after the possibly long
    // wait. When the model reports Ready, it creates the model once to confirm it loads and then
    // discards it.
    if (command == "prepare") {
      if (provider == "windows-ai-speech") {
        await SpeechRecognitionModel.EnsureReadyAsync();
      } else if (provider == "windows-ai-translation") {
        await LanguageModel.EnsureReadyAsync();
      } else {
        throw new Exception("unsupportedProvider");
      }
      RequireAuthorization(request);
      var state = provider == "windows-ai-speech"
        ? Ready(SpeechRecognitionModel.GetReadyState)
        : Ready(LanguageModel.GetReadyState);
      if (state == "Ready") {
        if (provider == "windows-ai-speech") {
          using (var libraries = SpeechModelLibraries.Open()) {
            var created = await SpeechRecognitionModel.TryCreateAsync();
            using var model = created.SpeechModel;
            if (model == null) throw new Exception("windowsSpeechUnavailable", created.ExtendedError);
          }
        } else {
          using var model = await LanguageModel.CreateAsync();
        }
      }
      // The state is returned even when it is not "Ready", in which case no model was created.
      return new { state };
    }
    if (command == "transcribeFile") {
      if (audio.Length == 0) throw new Exception("emptyAudio");
      var locale = Text(request, "locale", 32);
      string transcript;
      if (provider == "windows-speech") {
        // The legacy engine decodes the payload bytes as a WAV stream held in memory.
        using var engine = new SpeechRecognitionEngine(CultureInfo.GetCultureInfo(locale));
        engine.LoadGrammar(new DictationGrammar());
        using var memory = new MemoryStream(audio);
        engine.SetInputToWaveStream(memory);
        var parts = new List<string>();
        // Continuations run asynchronously so the awaiting code does not resume inline on the
        // engine's event thread.
        var completed = new TaskCompletionSource<string>(
          TaskCreationOptions.RunContinuationsAsynchronously
        );
        var lastDraft = "";
        // Builds the draft from the confirmed parts plus the current hypothesis. For example,
        // parts ["hello","world"] with hypothesis "again" give "hello world again", and an empty
        // hypothesis gives "hello world". A draft equal to the last one sent is skipped.
        void publish(string hypothesis) {
          if (partial == null) return;
          var prior = string.Join(" ", parts);
          var draft = string.IsNullOrWhiteSpace(hypothesis)
            ? prior : prior.Length == 0 ? hypothesis : prior + " " + hypothesis;
          if (draft.Length > 192000) throw new Exception("generationLimit");
          if (draft == lastDraft) return;
          lastDraft = draft;
          partial(draft);
        }
        if (partial != null) {
          engine.SpeechHypothesized += (_, args) => {
            // Events after completion are ignored, and any exception faults the task so the await
            // below rethrows it.
            if (completed.Task.IsCompleted) return;
            try {
              publish(args.Result.Text);
            } catch (Exception error) {
              completed.TrySetException(error);
            }
          };
          // A rejected phrase republishes only the confirmed text, clearing any stale hypothesis.
          engine.SpeechRecognitionRejected += (_, _) => {
            if (completed.Task.IsCompleted) return;
            try {
              publish("");
            } catch (Exception error) {
              completed.TrySetException(error);
            }
          };
        }
        engine.SpeechRecognized += (_, args) => {
          if (completed.Task.IsCompleted) return;
          try {
            // Caps results at 4096 segments and 192000 joined characters. Blank results are
            // dropped without publishing.
            if (parts.Count >= 4096) throw new Exception("generationLimit");
            if (string.IsNullOrWhiteSpace(args.Result.Text)) return;
            parts.Add(args.Result.Text);
            if (string.Join(" ", parts).Length > 192000) throw new Exception("generationLimit");
            publish("");
          } catch (Exception error) {
            completed.TrySetException(error);
          }
        };
        // In Multiple mode this fires when the stream ends, and the confirmed parts are joined
        // with single spaces.
        engine.RecognizeCompleted += (_, args) => {
          if (args.Error != null) completed.TrySetException(args.Error);
          else if (args.Cancelled) completed.TrySetCanceled();
          else completed.TrySetResult(string.Join(" ", parts));
        };
        engine.RecognizeAsync(RecognizeMode.Multiple);
        // A run longer than three minutes throws a timeout, whose message is reported as the
        // generic code.
        transcript = await completed.Task.WaitAsync(TimeSpan.FromMinutes(3));
      } else if (provider == "windows-ai-speech") {
        // Accepts only English by the language prefix: "en-US" and "en_GB" pass, while "fr-FR"
        // yields "fr" and is rejected.
        if (!locale.Split(['-', '_'])[0].Equals("en", StringComparison.OrdinalIgnoreCase)) {
          throw new Exception("unsupportedLocalLanguage");
        }
        if (SpeechRecognitionModel.GetReadyState() != AIFeatureReadyState.Ready) {
          throw new Exception("modelDownloadRequired");
        }
        using var libraries = SpeechModelLibraries.Open();
        var created = await SpeechRecognitionModel.TryCreateAsync();
        using var model = created.SpeechModel;
        if (model == null) throw new Exception("windowsSpeechUnavailable", created.ExtendedError);
        // This provider reads audio from a file path instead of the payload, although the payload
        // must still be non-empty.
        var inputPath = Text(request, "inputPath", 32 * 1024);
        using var batch = new BatchRecognition(model);
        transcript = await batch.RecognizeFromFile(inputPath);
      } else {
        throw new Exception("unsupportedProvider");
      }
      if (string.IsNullOrWhiteSpace(transcript)) throw new Exception("emptyTranscript");
      return new {
        transcript,
        speechLocale = locale,
        providerID = provider,
        model = "",
        hasConfidence = false,
        timings = Array.Empty<object>(),
        source = "installed"
      };
    }
    // Prompts run one after another on a single model. The 51st prompt throws after 50 have been
    // generated, and any incomplete or blank response fails the whole batch.
    if (command == "translateTexts" && provider == "windows-ai-translation") {
      if (LanguageModel.GetReadyState() != AIFeatureReadyState.Ready) {
        throw new Exception("modelDownloadRequired");
      }
      using var model = await LanguageModel.CreateAsync();
      var translations = new List<object>();
      foreach (var prompt in request.GetProperty("prompts").EnumerateArray()) {
        if (translations.Count >= 50) throw new Exception("invalidTranslationBatch");
        var response = await model.GenerateResponseAsync(Text(prompt, "prompt"));
        if (response.Status != LanguageModelResponseStatus.Complete ||
            string.IsNullOrWhiteSpace(response.Text)) {
          throw new Exception("windowsTranslationFailed");
        }
        translations.Add(new { id = Text(prompt, "id", 256), text = response.Text, providerID = provider });
      }
      return new {
        prompts = translations,
        providerID = provider,
        streams = true,
        sourceLanguage = Text(request, "sourceLanguage", 32),
        targetLanguage = Text(request, "targetLanguage", 32)
      };
    }
    // Also reached by translateTexts with any provider other than windows-ai-translation.
    throw new Exception("unsupportedCommand");
  }

  static async Task Main() {
    using var input = Console.OpenStandardInput();
    var outputLock = new object();
    using var output = Console.OpenStandardOutput();
    string id = "";
    // The lock serializes frames, because partial results can arrive from recognizer event
    // threads. Each frame is a 4-byte big-endian length followed by UTF-8 JSON, with payloads over
    // 4 MiB refused.
    void write(object frame) {
      lock (outputLock) {
        var payload = JsonSerializer.SerializeToUtf8Bytes(frame);
        if (payload.Length > 4 * 1024 * 1024) throw new Exception("generationLimit");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, payload.Length);
        output.Write(prefix);
        output.Write(payload);
        output.Flush();
      }
    }
    void publishPartial(string text) =>
      write(new {
        version = 1,
        id,
        ok = true,
        type = "partial",
        partial = new { text }
      });
    // Reads a big-endian header length of 1 byte to 1 MiB, then the JSON header, then payloadBytes
    // of audio up to 32 MiB. A bad size or version ends the process without a response.
    var prefix = new byte[4];
    await input.ReadExactlyAsync(prefix);
    var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
    if (length < 1 || length > 1024 * 1024) return;
    var header = new byte[length];
    await input.ReadExactlyAsync(header);
    using var json = JsonDocument.Parse(header);
    var request = json.RootElement;
    if (request.GetProperty("version").GetInt32() != 1) return;
    var audioLength = request.GetProperty("payloadBytes").GetInt32();
    if (audioLength < 0 || audioLength > 32 * 1024 * 1024) return;
    var audio = new byte[audioLength];
    await input.ReadExactlyAsync(audio);
    // The id is set before Execute so that partial frames from publishPartial carry it.
    id = Text(request, "id", 128);
    // A background wait ends this process as soon as the given parent process exits.
    if (request.TryGetProperty("parentPid", out var parent)) {
      var parentProcess = Process.GetProcessById(parent.GetInt32());
      _ = Task.Run(() => {
        parentProcess.WaitForExit();
        Environment.Exit(0);
      });
    }
    var watch = Stopwatch.StartNew();
    // Partial frames are sent only when "stream" is the JSON literal true.
    Action<string>? partial = request.TryGetProperty("stream", out var stream) &&
      stream.ValueKind == JsonValueKind.True ? publishPartial : null;
    try {
      var result = await Execute(request, audio, partial);
      var element = JsonSerializer.SerializeToElement(result);
      // Round-trips the anonymous result through JSON into a dictionary so the timing and memory
      // fields can be added to it.
      var envelope = JsonSerializer.Deserialize<Dictionary<string, object>>(element.GetRawText())!;
      envelope["elapsedMs"] = watch.ElapsedMilliseconds;
      envelope["peakMemoryBytes"] =
        Process.GetCurrentProcess().PeakWorkingSet64;
      write(new { version = 1, id, ok = true, result = envelope });
    } catch (Exception error) {
      var message = error.Message;
      // Only messages of 1 to 80 ASCII letters pass through as codes. "modelDownloadRequired" is
      // kept, while a system message with spaces becomes windowsSystemAIUnavailable.
      var code = Regex.IsMatch(message, "^[A-Za-z]{1,80}$")
        ? message
        : "windowsSystemAIUnavailable";
      write(new {
        version = 1,
        id,
        ok = false,
        error = code,
        errorType = error.GetType().Name,
        nativeHResult = error.HResult
      });
    }
  }
}
