"""The app's standard library WAV: 44.1 kHz, stereo, 32-bit float (WAVE_FORMAT_IEEE_FLOAT), shared by the helpers."""
import struct

RATE = 44100
CHANNELS = 2


def header(data_bytes):
    """The 44-byte header of a standard library WAV whose sample data is data_bytes long."""
    return struct.pack("<4sI4s4sIHHIIHH4sI", b"RIFF", 36 + data_bytes, b"WAVE", b"fmt ", 16, 3, CHANNELS, RATE,
                       RATE * CHANNELS * 4, CHANNELS * 4, 32, b"data", data_bytes)
