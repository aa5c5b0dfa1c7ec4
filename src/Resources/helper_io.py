"""What the helper scripts share: the app's standard library WAV (44.1 kHz, stereo, 32-bit float) and the JSON
lines MainForm reads from their stdout."""
import faulthandler
import json
import os
import shutil
import struct
import sys

import numpy as np

RATE = 44100
CHANNELS = 2


def find_tool(name):
    """A program the helpers run (ffmpeg, ffprobe, rubberband): beside the helpers, else on PATH."""
    here = os.path.dirname(os.path.abspath(__file__))
    for candidate in (name + ".exe", name):
        if os.path.isfile(os.path.join(here, candidate)):
            return os.path.join(here, candidate)
    return shutil.which(name) or name


def header(data_bytes, bits=32):
    """The 44-byte header of a stereo 44.1 kHz WAV whose sample data is data_bytes long: 32-bit float (the standard
    library WAV), or with bits=16, 16-bit PCM."""
    tag, size = (3, 4) if bits == 32 else (1, 2)
    return struct.pack("<4sI4s4sIHHIIHH4sI", b"RIFF", 36 + data_bytes, b"WAVE", b"fmt ", 16, tag, CHANNELS, RATE,
                       RATE * CHANNELS * size, CHANNELS * size, bits, b"data", data_bytes)


def read(path):
    """A WAV's samples as float32 frames x channels (mono becomes stereo), and its sample rate."""
    with open(path, "rb") as f:
        data = f.read()
    if data[:4] != b"RIFF" or data[8:12] != b"WAVE":
        raise ValueError(f"{os.path.basename(path)} is not a WAV file.")
    pos, fmt, samples = 12, None, None
    while pos + 8 <= len(data):
        chunk, size = struct.unpack_from("<4sI", data, pos)
        body = data[pos + 8:pos + 8 + size]
        if chunk == b"fmt ":
            fmt = struct.unpack_from("<HHIIHH", body)
            if fmt[0] == 0xFFFE:  # WAVE_FORMAT_EXTENSIBLE: the real format is the sub-format's first two bytes
                fmt = (struct.unpack_from("<H", body, 24)[0],) + fmt[1:]
        elif chunk == b"data":
            samples = body
        pos += 8 + size + (size & 1)
    if fmt is None or samples is None:
        raise ValueError(f"{os.path.basename(path)} has no audio.")
    tag, channels, rate, _, _, bits = fmt
    kinds = {(1, 16): "<i2", (1, 32): "<i4", (3, 32): "<f4", (3, 64): "<f8"}
    if (tag, bits) == (1, 24):
        raw = np.frombuffer(samples[:len(samples) // 3 * 3], np.uint8).reshape(-1, 3)
        values = (raw[:, 0].astype(np.int32) | raw[:, 1].astype(np.int32) << 8 | raw[:, 2].astype(np.int8).astype(np.int32) << 16)
        audio = values / 8388608.0
    elif (tag, bits) in kinds:
        kind = kinds[(tag, bits)]
        audio = np.frombuffer(samples[:len(samples) // (bits // 8) * (bits // 8)], kind).astype(np.float32)
        if tag == 1:
            audio = audio / float(2 ** (bits - 1))
    else:
        raise ValueError(f"{os.path.basename(path)} has an audio format that is not supported.")
    audio = np.asarray(audio, np.float32)[:len(audio) // channels * channels].reshape(-1, channels)
    if channels == 1:
        audio = np.repeat(audio, 2, axis=1)
    return audio[:, :2], rate


def read_library(path):
    """A standard library WAV's samples (frames x 2, float32)."""
    audio, rate = read(path)
    if rate != RATE:
        raise ValueError(f"{os.path.basename(path)} is not at {RATE} Hz.")
    return audio


def write(path, audio):
    """Writes frames x 2 samples as a standard library WAV, through a temp file beside it."""
    audio = np.ascontiguousarray(audio, dtype="<f4")
    temp = path + ".partial"
    with open(temp, "wb") as f:
        f.write(header(audio.nbytes))
        f.write(audio.tobytes())
    os.replace(temp, path)


def emit(kind, **fields):
    """One JSON line on stdout, as MainForm reads it."""
    print(json.dumps({"kind": kind, **fields}), flush=True)


def run(main):
    """Runs a helper: DISCO_PREP_HANG_DUMP (seconds) dumps the stacks of a helper that hangs that long, and an
    error ends in an error line and a non-zero exit."""
    hang = os.environ.get("DISCO_PREP_HANG_DUMP", "")
    if hang.isdigit() and int(hang) > 0:
        faulthandler.dump_traceback_later(int(hang), repeat=True)
    try:
        main(sys.argv[1:])
    except Exception as error:  # the reason goes to MainForm, which shows it
        emit("error", text=str(error) or type(error).__name__)
        sys.exit(1)
