# Stand-in for faster-whisper: WhisperModel hands the transcription on to Debian's pocketsphinx with its US English model (pocketsphinx-en-us).
import os
import wave
from collections import namedtuple

from pocketsphinx import Decoder, get_model_path

INSTALLED_MODELS = ("large-v3", "turbo")
Segment = namedtuple("Segment", "id start end text")
TranscriptionInfo = namedtuple("TranscriptionInfo", "language language_probability duration")


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", local_files_only=False, **_):
        if model_size_or_path not in INSTALLED_MODELS:
            if local_files_only:
                raise RuntimeError("Cannot find an appropriate cached snapshot folder for the specified revision on the local disk and outgoing traffic has been disabled. To enable repo look-ups and downloads online, pass 'local_files_only=False' as input.")
            raise ValueError(f"Invalid model size '{model_size_or_path}', expected one of: {', '.join(INSTALLED_MODELS)}")
        if device == "cuda":
            raise RuntimeError("CUDA failed with error no CUDA-capable device is detected")
        model = get_model_path()
        config = Decoder.default_config()
        config.set_string("-hmm", os.path.join(model, "en-us"))
        config.set_string("-lm", os.path.join(model, "en-us.lm.bin"))
        config.set_string("-dict", os.path.join(model, "cmudict-en-us.dict"))
        config.set_string("-logfn", os.devnull)
        self._decoder = Decoder(config)

    def transcribe(self, audio, language=None, task="transcribe", **_):
        # The only acoustic model here is English; a given language is reported back as Whisper does.
        with wave.open(str(audio), "rb") as wav:
            if (wav.getframerate(), wav.getnchannels(), wav.getsampwidth()) != (16000, 1, 2):
                raise ValueError("Expected 16 kHz mono 16-bit PCM audio")
            duration = wav.getnframes() / 16000.0
            data = wav.readframes(wav.getnframes())
        self._decoder.start_utt()
        self._decoder.process_raw(data, False, True)
        self._decoder.end_utt()
        hypothesis = self._decoder.hyp()
        text = hypothesis.hypstr.strip() if hypothesis else ""
        segments = (Segment(0, 0.0, duration, " " + text) for _ in [text] if text)
        return segments, TranscriptionInfo(language or "en", 1.0, duration)
