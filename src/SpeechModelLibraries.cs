using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Loads the native libraries that the speech model runs on from the worker's own folder and keeps
// them loaded until disposed; a library that is not shipped there is skipped, so the system's copy
// serves.
sealed class SpeechModelLibraries : IDisposable {
  readonly List<IntPtr> handles = [];

  public static SpeechModelLibraries Open() {
    var libraries = new SpeechModelLibraries();
    // DirectML.dll is loaded first, so that onnxruntime.dll finds the shipped copy it depends on.
    foreach (var name in new[] { "DirectML.dll", "onnxruntime.dll" }) {
      var path = Path.Combine(AppContext.BaseDirectory, name);
      if (File.Exists(path)) libraries.handles.Add(NativeLibrary.Load(path));
    }
    return libraries;
  }

  public void Dispose() {
    foreach (var handle in handles) NativeLibrary.Free(handle);
    handles.Clear();
  }
}
