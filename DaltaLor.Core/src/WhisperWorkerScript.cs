/*
 * Embeds a Python speech-to-text worker, writes it to per-user storage, and runs it as a child
 * process that exchanges one JSON object per line. Materialize returns the script path and
 * rewrites the file only when its SHA-256 differs from the embedded text. Start launches a script
 * path such as that one with the runtime's Python interpreter. The host sends commands through
 * Send; each stdout line is parsed and raised as MessageReceived, while stderr is buffered and
 * forwarded as diagnostics. Dispose asks the worker to shut down, waits up to one second, then
 * kills the process tree.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace DaltaLor.Core;

/// <summary>
/// Versioned contents of the standalone local Whisper worker. It is
/// materialized in per-user writable storage.
/// </summary>
public static class WhisperWorkerScript
{
    /// <summary>
    /// Version label of the embedded script. Materialize builds its folder from the literal v2, not
    /// from this constant, so the two change independently.
    /// </summary>
    public const string Version = "2";

    /// <summary>
    /// Worker protocol. At startup it puts the virtual environment's NVIDIA library folders on PATH
    /// and the DLL search path before importing faster_whisper, then emits a ready message with
    /// models, input devices deduplicated by case-folded name, and the default input id. record
    /// opens a 16 kHz mono int16 stream capped at 16000 × 600 = 9,600,000 samples (ten minutes).
    /// stop writes a WAV, rejects audio under 0.25 s or with a peak below 0.0005 of full scale,
    /// then transcribes. cancel and shutdown reset the recording. Any failure emits an error
    /// message and resets a recording held by that owner.
    /// </summary>
    public const string Content = @"import gc
import json
import os
import sys
import time
import traceback
import wave
from pathlib import Path

VENV_DIR = Path(sys.prefix)
NVIDIA_DIR = VENV_DIR / ""Lib"" / ""site-packages"" / ""nvidia""
_dll_handles = []
for relative in (""cublas/bin"", ""cudnn/bin"", ""cuda_runtime/bin"", ""cuda_nvrtc/bin""):
    path = NVIDIA_DIR / relative
    if path.exists():
        os.environ[""PATH""] = str(path) + os.pathsep + os.environ.get(""PATH"", """")
        if hasattr(os, ""add_dll_directory""):
            try:
                _dll_handles.append(os.add_dll_directory(str(path)))
            except Exception:
                pass

import numpy as np
import sounddevice as sd
from faster_whisper import WhisperModel

SAMPLE_RATE = 16000
MAX_SAMPLES = SAMPLE_RATE * 60 * 10
MODELS = [""large-v3"", ""turbo""]
INITIAL_PROMPT = ""Fachbegriffe: Rhino, Grasshopper, DaltaLor, C-Sharp, C#, CAD, NURBS, BREP, Slider, Panel, Value List, Rhino Compute, Ollama.""

def emit(payload):
    print(json.dumps(payload, ensure_ascii=False), flush=True)

def list_devices():
    result = []
    seen = set()
    for index, device in enumerate(sd.query_devices()):
        if int(device.get(""max_input_channels"", 0)) <= 0:
            continue
        name = str(device.get(""name"", f""Input {index}"")).strip()
        key = name.casefold()
        if key in seen:
            continue
        seen.add(key)
        result.append({
            ""id"": index,
            ""name"": name,
            ""maxInputChannels"": int(device.get(""max_input_channels"", 0)),
            ""defaultSampleRate"": float(device.get(""default_samplerate"", 0.0)),
        })
    return result

try:
    default_input = int(sd.default.device[0])
except Exception:
    default_input = -1

emit({
    ""type"": ""ready"",
    ""runtime"": str(VENV_DIR),
    ""models"": MODELS,
    ""devices"": list_devices(),
    ""defaultInputDeviceId"": default_input,
})

stream = None
frames = []
captured_samples = 0
active_owner = """"
active_audio_path = """"
active_device_name = """"
loaded_model = None
loaded_model_name = """"
loaded_runtime = """"
loaded_device = """"

def audio_callback(indata, frame_count, time_info, status):
    global captured_samples
    if active_owner:
        remaining = MAX_SAMPLES - captured_samples
        if remaining <= 0:
            return
        chunk = indata[:remaining].copy()
        frames.append(chunk)
        captured_samples += len(chunk)

def close_stream():
    global stream
    if stream is not None:
        try:
            stream.stop()
        finally:
            stream.close()
        stream = None

def reset_recording():
    global frames, captured_samples, active_owner, active_audio_path, active_device_name
    close_stream()
    frames = []
    captured_samples = 0
    active_owner = """"
    active_audio_path = """"
    active_device_name = """"

def load_model(model_name, force_cpu=False):
    global loaded_model, loaded_model_name, loaded_runtime, loaded_device
    requested_device = ""cpu"" if force_cpu else ""auto""
    if loaded_model is not None and loaded_model_name == model_name and loaded_device == requested_device:
        return loaded_model, loaded_runtime
    if loaded_model is not None:
        del loaded_model
        loaded_model = None
        gc.collect()
    if force_cpu:
        model = WhisperModel(model_name, device=""cpu"", compute_type=""int8"", local_files_only=True)
        runtime = ""CPU / int8""
    else:
        try:
            model = WhisperModel(model_name, device=""cuda"", compute_type=""float16"", local_files_only=True)
            runtime = ""CUDA / float16""
        except Exception as gpu_error:
            model = WhisperModel(model_name, device=""cpu"", compute_type=""int8"", local_files_only=True)
            runtime = ""CPU / int8 (CUDA load fallback: "" + str(gpu_error).splitlines()[-1] + "")""
    loaded_model = model
    loaded_model_name = model_name
    loaded_runtime = runtime
    loaded_device = requested_device
    return model, runtime

def transcribe_with_model(model, path, language):
    segments, info = model.transcribe(
        str(path),
        language=language,
        task=""transcribe"",
        beam_size=5,
        vad_filter=False,
        initial_prompt=INITIAL_PROMPT,
        condition_on_previous_text=False,
    )
    text = "" "".join(segment.text.strip() for segment in segments if segment.text.strip()).strip()
    return text, info

for line in sys.stdin:
    owner = """"
    try:
        command = json.loads(line)
        action = str(command.get(""command"", """"))
        owner = str(command.get(""ownerId"", """"))

        if action == ""shutdown"":
            reset_recording()
            emit({""type"": ""shutdown""})
            break

        if action == ""cancel"":
            if active_owner and (not owner or owner == active_owner):
                cancelled_owner = active_owner
                reset_recording()
                emit({""type"": ""cancelled"", ""ownerId"": cancelled_owner})
            else:
                emit({""type"": ""cancelled"", ""ownerId"": owner})
            continue

        if action == ""record"":
            if active_owner:
                raise RuntimeError(""A microphone recording is already active."")
            audio_path = str(command.get(""audioPath"", """")).strip()
            if not audio_path:
                raise RuntimeError(""Audio path is missing."")
            device_id = int(command.get(""deviceId"", -1))
            device = None if device_id < 0 else device_id
            frames = []
            captured_samples = 0
            active_owner = owner
            active_audio_path = audio_path
            try:
                active_device_name = ""Default input"" if device is None else str(sd.query_devices(device, ""input"")[""name""])
                stream = sd.InputStream(
                    samplerate=SAMPLE_RATE,
                    channels=1,
                    dtype=""int16"",
                    device=device,
                    callback=audio_callback,
                )
                stream.start()
            except Exception:
                reset_recording()
                raise
            emit({""type"": ""recording"", ""ownerId"": owner, ""device"": active_device_name})
            continue

        if action == ""stop"":
            if not active_owner or owner != active_owner:
                raise RuntimeError(""No matching microphone recording is active."")
            finished_owner = active_owner
            audio_path = active_audio_path
            device_name = active_device_name
            close_stream()
            captured = np.concatenate(frames, axis=0) if frames else np.empty((0, 1), dtype=np.int16)
            frames = []
            captured_samples = 0
            active_owner = """"
            active_audio_path = """"
            active_device_name = """"

            duration = float(len(captured)) / SAMPLE_RATE
            peak = float(np.max(np.abs(captured.astype(np.float32))) / 32768.0) if len(captured) else 0.0
            if duration < 0.25:
                raise RuntimeError(""Recording was shorter than 0.25 seconds. Hold the button while speaking."")
            if peak < 0.0005:
                raise RuntimeError(""Recording was effectively silent. Check the selected microphone."")

            path = Path(audio_path)
            path.parent.mkdir(parents=True, exist_ok=True)
            with wave.open(str(path), ""wb"") as wav:
                wav.setnchannels(1)
                wav.setsampwidth(2)
                wav.setframerate(SAMPLE_RATE)
                wav.writeframes(captured.astype(np.int16).tobytes())

            model_name = str(command.get(""model"", ""large-v3"")).strip() or ""large-v3""
            if model_name not in MODELS:
                raise RuntimeError(""Unsupported local Whisper model: "" + model_name)
            language_value = str(command.get(""language"", ""de"")).strip().lower()
            language = language_value or None
            emit({
                ""type"": ""transcribing"",
                ""ownerId"": finished_owner,
                ""audioPath"": str(path),
                ""audioDurationSeconds"": duration,
                ""peak"": peak,
                ""model"": model_name,
            })

            started = time.time()
            used_model_name = model_name
            try:
                model, runtime = load_model(model_name)
                text, info = transcribe_with_model(model, path, language)
            except Exception as primary_error:
                primary_message = str(primary_error).splitlines()[-1]
                used_model_name = ""large-v3""
                try:
                    if model_name == ""large-v3"":
                        model, runtime = load_model(""large-v3"", force_cpu=True)
                        runtime += "" (CUDA inference fallback: "" + primary_message + "")""
                    else:
                        model, runtime = load_model(""large-v3"")
                        runtime += "" (model fallback from "" + model_name + "": "" + primary_message + "")""
                    text, info = transcribe_with_model(model, path, language)
                except Exception as fallback_error:
                    raise RuntimeError(
                        ""Whisper transcription failed with "" + model_name + "" and safe large-v3 fallback. "" +
                        ""Primary: "" + primary_message + ""; fallback: "" + str(fallback_error).splitlines()[-1]) from fallback_error
            if not text:
                raise RuntimeError(""Whisper returned no speech text."")
            if len(text) > 200000:
                raise RuntimeError(""Whisper transcript exceeded 200,000 characters and was rejected."")
            emit({
                ""type"": ""result"",
                ""ownerId"": finished_owner,
                ""text"": text,
                ""audioPath"": str(path),
                ""audioDurationSeconds"": duration,
                ""transcriptionDurationSeconds"": time.time() - started,
                ""peak"": peak,
                ""model"": used_model_name,
                ""runtime"": runtime,
                ""language"": str(getattr(info, ""language"", language_value or """")),
                ""languageProbability"": float(getattr(info, ""language_probability"", 0.0)),
                ""device"": device_name,
            })
            continue

        raise RuntimeError(""Unknown Whisper worker command: "" + action)
    except Exception as error:
        if active_owner and owner == active_owner:
            reset_recording()
        emit({
            ""type"": ""error"",
            ""ownerId"": owner,
            ""error"": str(error),
            ""trace"": traceback.format_exc(limit=3),
        })";

    public static string Materialize(string? localApplicationData = null)
    {
        // A null or whitespace argument means the current user's LocalApplicationData folder; any
        // other value is used as given.
        var root = string.IsNullOrWhiteSpace(localApplicationData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localApplicationData;
        // GetFolderPath returns an empty string when the folder is unavailable, and combining onto
        // an empty root would produce a path relative to the working directory.
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException("Local application-data directory is unavailable.");

        var directory = Path.Combine(root, "DaltaLor", "WhisperRuntime", "v2");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "daltalor_whisper_worker.py");
        // Encodes without a byte-order mark, so the bytes written and hashed are exactly the UTF-8
        // of Content.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(Content);
        // Rewrites only when the file is missing or its SHA-256 differs from the embedded bytes. A
        // stale or edited copy is replaced on the next call, and an identical one is left
        // untouched. The whole existing file is read to hash it.
        if (!File.Exists(path) || !SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(bytes)))
            File.WriteAllBytes(path, bytes);
        return path;
    }
}

/// <summary>
/// Holds the current worker in _process; Start replaces it only after the previous one has exited.
/// Process events arrive on background threads, not on the caller's thread.
/// </summary>
public sealed class WhisperWorkerProcess : IDisposable
{
    /// <summary>
    /// Serializes writes to the worker's stdin so concurrent Send calls cannot interleave their
    /// lines.
    /// </summary>
    private readonly object _writeSync = new();
    /// <summary>
    /// Guards _standardError, which the stderr reader thread appends to while other threads may
    /// read it.
    /// </summary>
    private readonly object _diagnosticSync = new();
    /// <summary>
    /// Collects every non-blank stderr line. No shown member clears it, so text from an earlier
    /// worker stays when a new one is started.
    /// </summary>
    private readonly StringBuilder _standardError = new();
    private Process? _process;
    private bool _disposed;

    /// <summary>
    /// Raised from the reader and exit threads, so subscribers that touch UI state must marshal
    /// back themselves.
    /// </summary>
    public event Action<WhisperWorkerMessage>? MessageReceived;
    public event Action<string>? DiagnosticReceived;

    /// <summary>
    /// False before the first Start, after Dispose, and once the worker has exited, which lets
    /// Start launch a replacement.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };

    /// <summary>
    /// Throws after Dispose, or when the runtime is unavailable, using the runtime's message as the
    /// exception text. When a worker is already running it returns without looking at the
    /// arguments, so a call with another script path keeps the old worker.
    /// </summary>
    public void Start(WhisperRuntimeInfo runtime, string scriptPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!runtime.IsAvailable)
            throw new InvalidOperationException(runtime.Message);
        if (IsRunning)
            return;

        var start = new ProcessStartInfo
        {
            FileName = runtime.PythonExecutablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // -u keeps Python's stdout unbuffered, so each JSON line reaches HandleOutput as soon as
        // it is printed.
        start.ArgumentList.Add("-u");
        start.ArgumentList.Add(scriptPath);
        // PYTHONUTF8=1 makes Python's standard streams UTF-8, matching the decoding set above.
        // Non-ASCII transcript text, which the script emits with ensure_ascii off, then arrives
        // intact.
        start.Environment["PYTHONUTF8"] = "1";

        // EnableRaisingEvents is required for Exited to fire at all.
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, args) => HandleOutput(args.Data);
        process.ErrorDataReceived += (_, args) => HandleDiagnostic(args.Data);
        // The handler captures this Process object, so the exit code reported is that of the
        // worker that exited, even if _process has changed since.
        process.Exited += (_, _) => HandleExit(process);
        // On a failed start the object is disposed and _process keeps its previous value.
        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException("The local Whisper worker process could not be started.");
        }
        // _process is set before asynchronous line reading begins. Each line then arrives as one
        // event on a background thread.
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Writes one command per line because the worker parses each stdin line as a separate JSON
    /// object; a command containing a line break would split into two invalid lines. The worker
    /// acts on record, stop, cancel and shutdown in a command field, with ownerId matching a stop
    /// or cancel to its recording.
    /// </summary>
    public void Send(string jsonCommand)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(jsonCommand))
            throw new ArgumentException("Whisper worker command cannot be empty.", nameof(jsonCommand));

        lock (_writeSync)
        {
            if (_process is null || _process.HasExited)
                throw new InvalidOperationException("The local Whisper worker is not running.");
            _process.StandardInput.WriteLine(jsonCommand);
            // Pushes the line to the worker at once instead of leaving it in the writer's buffer.
            _process.StandardInput.Flush();
        }
    }

    /// <summary>
    /// Returns a snapshot of all stderr text collected so far.
    /// </summary>
    public string ReadStandardError()
    {
        lock (_diagnosticSync)
            return _standardError.ToString();
    }

    /// <summary>
    /// Force-stops the worker and its child processes without disposing it or clearing _process.
    /// IsRunning then turns false, and HandleExit still reports an exited message unless Dispose
    /// ran first. The field is copied to a local so a concurrent Dispose nulling it cannot slip
    /// between the check and the use.
    /// </summary>
    public void Kill()
    {
        var process = _process;
        if (process is null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Cancellation is still effective if the process already exited.
        }
    }

    /// <summary>
    /// Setting _disposed before anything else makes HandleExit skip its exited message, so a
    /// deliberate shutdown is not reported as an unexpected exit. A second call returns
    /// immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        var process = _process;
        _process = null;
        if (process is null)
            return;

        try
        {
            if (!process.HasExited)
            {
                // The worker is first asked to stop on its own. It then has 1000 ms to exit before
                // its whole process tree is killed.
                process.StandardInput.WriteLine(WhisperWorkerProtocol.BuildShutdownCommand());
                process.StandardInput.Flush();
                if (!process.WaitForExit(milliseconds: 1000))
                    process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Reached when writing the shutdown command or waiting fails, for instance on a closed
            // stdin pipe; killing the tree is the remaining option.
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Process shutdown remains best-effort during disposal.
            }
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Blank lines are ignored. A line that fails parsing with InvalidDataException becomes a
    /// diagnostic instead of a message. The worker emits ready, recording, cancelled, transcribing,
    /// result, error and shutdown messages. A result names the model actually used: large-v3 when
    /// the requested model failed, run on CPU if large-v3 itself failed first.
    /// </summary>
    private void HandleOutput(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        try
        {
            MessageReceived?.Invoke(WhisperWorkerProtocol.ParseMessage(line));
        }
        catch (InvalidDataException exception)
        {
            DiagnosticReceived?.Invoke($"Unrecognized Whisper worker output: {line} ({exception.Message})");
        }
    }

    /// <summary>
    /// Each line is stored for ReadStandardError and HandleExit first. The event is raised after
    /// the lock is released, so a slow handler does not hold up readers of the buffer.
    /// </summary>
    private void HandleDiagnostic(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;
        lock (_diagnosticSync)
            _standardError.AppendLine(line);
        DiagnosticReceived?.Invoke(line);
    }

    /// <summary>
    /// Reports an exit as a synthesized exited message whose text holds the exit code and the
    /// trimmed stderr, for example "Local Whisper worker exited with code 1: ...". The other fields
    /// are empty strings, zeros, -1 and empty arrays. Nothing is reported once Dispose has begun.
    /// </summary>
    private void HandleExit(Process process)
    {
        if (_disposed)
            return;
        var stderr = ReadStandardError().Trim();
        MessageReceived?.Invoke(new WhisperWorkerMessage(
            "exited",
            string.Empty,
            string.Empty,
            string.IsNullOrWhiteSpace(stderr)
                ? $"Local Whisper worker exited with code {process.ExitCode}."
                : $"Local Whisper worker exited with code {process.ExitCode}: {stderr}",
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0d,
            0d,
            0d,
            0d,
            -1,
            Array.Empty<string>(),
            Array.Empty<WhisperInputDevice>()));
    }
}
