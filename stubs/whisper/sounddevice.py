# Stand-in for the sounddevice package (PortAudio): one input device that plays the WAV file named by DALTALOR_FAKE_MICROPHONE_WAV as its microphone.
import os
import threading
import time
import wave

import numpy as np

WAV_VARIABLE = "DALTALOR_FAKE_MICROPHONE_WAV"
_DEVICE = {"name": "DaltaLor WAV microphone", "max_input_channels": 1, "max_output_channels": 0, "default_samplerate": 16000.0}


class PortAudioError(Exception):
    pass


class default:
    device = [0, -1]


def query_devices(device=None, kind=None):
    if device is None and kind is None:
        return [dict(_DEVICE)]
    if device not in (None, 0):
        raise PortAudioError(f"Error querying device {device}")
    return dict(_DEVICE)


class InputStream:
    def __init__(self, samplerate=None, blocksize=None, device=None, channels=None, dtype="float32", callback=None, **_):
        query_devices(device, "input")
        path = os.environ.get(WAV_VARIABLE, "")
        if not os.path.isfile(path):
            raise PortAudioError(f"Error opening InputStream: no input audio ({WAV_VARIABLE} names no WAV file: '{path}')")
        with wave.open(path, "rb") as wav:
            rate, width, count = wav.getframerate(), wav.getsampwidth(), wav.getnchannels()
            if width != 2 or rate != (samplerate or rate):
                raise PortAudioError("Error opening InputStream: Invalid sample rate or format of the microphone WAV [PaErrorCode -9997]")
            samples = np.frombuffer(wav.readframes(wav.getnframes()), dtype=np.int16).reshape(-1, count)[:, 0].astype(np.float32)
        self.samplerate = float(rate)
        self.channels = int(channels or 1)
        self.blocksize = int(blocksize or rate // 10)
        self._samples = samples
        self._dtype = np.dtype(dtype)
        self._callback = callback
        self._stopped = threading.Event()
        self._thread = None

    def start(self):
        if self._thread is None:
            self._stopped.clear()
            self._thread = threading.Thread(target=self._run, daemon=True)
            self._thread.start()

    def _run(self):
        # Past the end of the file the microphone hears silence, in real-time blocks.
        position, due = 0, time.monotonic()
        while not self._stopped.is_set():
            due += self.blocksize / self.samplerate
            self._stopped.wait(max(0.0, due - time.monotonic()))
            if self._stopped.is_set():
                break
            block = np.zeros((self.blocksize, self.channels), dtype=np.float32)
            chunk = self._samples[position:position + self.blocksize]
            block[:len(chunk)] = chunk[:, None]
            position += self.blocksize
            if self._dtype.kind == "f":
                block /= 32768.0
            self._callback(block.astype(self._dtype), self.blocksize, None, None)

    def stop(self):
        self._stopped.set()
        if self._thread is not None:
            self._thread.join()
            self._thread = None

    def close(self):
        self.stop()
