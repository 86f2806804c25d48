// Stand-in for the Windows App SDK AI APIs (Microsoft.Windows.AI, its Speech and Text parts), which
// drive Windows' own on-device models and which no registry here serves. It has only the members
// that Program.cs uses and tells the truth about this machine: neither feature is supported, and
// nothing is downloaded, created or run. Tasks stand for the WinRT async operations.
using System;
using System.Threading.Tasks;

namespace Microsoft.Windows.AI {
  public enum AIFeatureReadyState {
    Ready,
    NotSupportedOnCurrentSystem
  }
}

namespace Microsoft.Windows.AI.Speech {
  public sealed class SpeechRecognitionModel : IDisposable {
    SpeechRecognitionModel() {}

    public static AIFeatureReadyState GetReadyState() => AIFeatureReadyState.NotSupportedOnCurrentSystem;

    public static Task EnsureReadyAsync() => Task.CompletedTask;

    public static Task<SpeechRecognitionModelCreateResult> TryCreateAsync() =>
      Task.FromResult(new SpeechRecognitionModelCreateResult(
        null, new PlatformNotSupportedException("Speech recognition models are not supported on this system.")));

    public void Dispose() {}
  }

  public sealed record SpeechRecognitionModelCreateResult(SpeechRecognitionModel? SpeechModel, Exception? ExtendedError);

  public sealed class BatchRecognition : IDisposable {
    public BatchRecognition(SpeechRecognitionModel model) {}

    public Task<string> RecognizeFromFile(string path) => throw new PlatformNotSupportedException();

    public void Dispose() {}
  }
}

namespace Microsoft.Windows.AI.Text {
  public enum LanguageModelResponseStatus {
    Complete
  }

  public sealed record LanguageModelResponse(LanguageModelResponseStatus Status, string Text);

  public sealed class LanguageModel : IDisposable {
    LanguageModel() {}

    public static AIFeatureReadyState GetReadyState() => AIFeatureReadyState.NotSupportedOnCurrentSystem;

    public static Task EnsureReadyAsync() => Task.CompletedTask;

    public static Task<LanguageModel> CreateAsync() => throw new PlatformNotSupportedException();

    public Task<LanguageModelResponse> GenerateResponseAsync(string prompt) => throw new PlatformNotSupportedException();

    public void Dispose() {}
  }
}
