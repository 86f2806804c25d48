/*
 * Tests start the worker as a child process, write one length-prefixed JSON request and its
 * optional payload to its standard input, then read every reply frame from its standard output
 * until it exits. Run does the framing both ways, and Reply also asserts that exactly one frame
 * came back. Each test then checks the fields of that reply: reported capability states, the
 * identity diagnosis, refused or invalid authorization, the error code for a request with no
 * command, and silence for another protocol version.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

public class WorkerTests {
  // Starts the worker as its parent does, writes one request frame and its payload, and returns
  // the reply frames that the worker wrote before it ended.
  static List<JsonElement> Run(string request, byte[]? payload = null) {
    // Runs Program.dll from the test output folder, so the worker must be built next to the tests.
    var start = new ProcessStartInfo("dotnet", "Program.dll") {
      WorkingDirectory = AppContext.BaseDirectory,
      RedirectStandardInput = true,
      RedirectStandardOutput = true
    };
    using var worker = Process.Start(start)!;
    var header = Encoding.UTF8.GetBytes(request);
    var prefix = new byte[4];
    // The prefix is the UTF-8 header's length as four big-endian bytes; a 60-byte header gets 00
    // 00 00 3C.
    BinaryPrimitives.WriteInt32BigEndian(prefix, header.Length);
    var input = worker.StandardInput.BaseStream;
    input.Write(prefix);
    input.Write(header);
    // The payload follows the header unframed; only payloadBytes in the JSON tells the worker its
    // length.
    input.Write(payload ?? []);
    // Closing input ends the request stream, and output is read to the end before waiting, so a
    // full pipe cannot stall the worker.
    input.Close();
    using var output = new MemoryStream();
    worker.StandardOutput.BaseStream.CopyTo(output);
    worker.WaitForExit();
    var bytes = output.ToArray();
    var frames = new List<JsonElement>();
    // Each reply uses the same four-byte prefix, and the loop expects only whole frames in the
    // output.
    for (var at = 0; at < bytes.Length;) {
      var length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at));
      frames.Add(JsonDocument.Parse(bytes.AsMemory(at + 4, length)).RootElement);
      at += 4 + length;
    }
    return frames;
  }

  static JsonElement Reply(string request, byte[]? payload = null) => Assert.Single(Run(request, payload));

  [Fact]
  public void CapabilitiesReportsTheStandInStates() {
    var result = Reply("""{"version":1,"id":"c","command":"capabilities","payloadBytes":0}""").GetProperty("result");
    Assert.Equal("NotSupportedOnCurrentSystem", result.GetProperty("speech").GetString());
    Assert.Equal("NotSupportedOnCurrentSystem", result.GetProperty("translation").GetString());
    Assert.Equal(0, result.GetProperty("legacySpeechLocales").GetArrayLength());
    Assert.Equal(1, result.GetProperty("schemaVersion").GetInt32());
  }

  [Fact]
  public void DiagnoseIdentityFindsNoPackageIdentity() {
    var reply = Reply("""{"version":1,"id":"d","command":"diagnoseIdentity","payloadBytes":0}""");
    Assert.True(reply.GetProperty("ok").GetBoolean());
    // The outer ok says the command ran; the inner ok is the identity check's own result.
    Assert.False(reply.GetProperty("result").GetProperty("ok").GetBoolean());
    Assert.NotEqual(0, reply.GetProperty("result").GetProperty("hresult").GetInt32());
  }

  [Fact]
  public void CommandsBehindTheLicenceCheckAreRefused() {
    var reply = Reply(
      """{"version":1,"id":"t","command":"transcribeFile","provider":"windows-speech","locale":"en-US","runtimeAuthorization":"token","runtimeAccount":"account","payloadBytes":4}""",
      [1, 2, 3, 4]);
    Assert.Equal("t", reply.GetProperty("id").GetString());
    Assert.False(reply.GetProperty("ok").GetBoolean());
    Assert.Equal("localAuthorizationRefused", reply.GetProperty("error").GetString());
  }

  [Fact]
  public void AnAccountOver64CharactersIsInvalid() {
    // One character over 64.
    var account = new string('a', 65);
    var reply = Reply($$"""{"version":1,"id":"a","command":"diagnoseSpeech","runtimeAuthorization":"token","runtimeAccount":"{{account}}","payloadBytes":0}""");
    Assert.Equal("localAuthorizationInvalid", reply.GetProperty("error").GetString());
  }

  [Fact]
  public void AnErrorMessageThatIsNoCodeIsReportedAsTheGenericCode() {
    // The request has no command field.
    var reply = Reply("""{"version":1,"id":"n","payloadBytes":0}""");
    Assert.False(reply.GetProperty("ok").GetBoolean());
    Assert.Equal("windowsSystemAIUnavailable", reply.GetProperty("error").GetString());
  }

  [Fact]
  public void AnotherVersionEndsTheWorkerWithNoReply() {
    // An empty list means the worker exited without writing a single frame.
    Assert.Empty(Run("""{"version":2,"id":"v","command":"capabilities","payloadBytes":0}"""));
  }
}
