"""Stand-in for the app's separation model (separate.py INPUT STEMDIR): no separation model and no package that
splits music can be had here. It splits the input into drums, bass, other and vocals with plain numpy filtering
of its spectrum: the percussive part (drums), the harmonic low band (bass), the harmonic centre of the stereo
field in the voice band (vocals) and the rest (other). The four masks add up to one, so the four stems add up to
the input. It prints the lines MainForm reads from the real one: progress, stem peaks, preview stem audio and
the complete line with the four stems; `[stems]` lines on stderr show it is alive. The build puts it in the
app's Resources folder beside helper_io.py.
"""
import os
import sys

import numpy as np

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import helper_io  # noqa: E402
from helper_io import RATE, emit  # noqa: E402

ROLES = ("Drums", "Bass", "Other", "Vocals")
N_FFT, HOP = 2048, 512
WINDOW = np.hanning(N_FFT + 1)[:N_FFT].astype(np.float32)


def stft(signal):
    padded = np.pad(signal, (N_FFT, N_FFT + HOP))
    frames = np.lib.stride_tricks.sliding_window_view(padded, N_FFT)[::HOP]
    return np.fft.rfft(frames * WINDOW, axis=1).astype(np.complex64)


def istft(spectrum, length):
    frames = np.fft.irfft(spectrum, n=N_FFT, axis=1).astype(np.float32) * WINDOW
    out = np.zeros((len(frames) - 1) * HOP + N_FFT, np.float32)
    norm = np.zeros_like(out)
    for i, frame in enumerate(frames):
        out[i * HOP:i * HOP + N_FFT] += frame
        norm[i * HOP:i * HOP + N_FFT] += WINDOW ** 2
    return (out / np.maximum(norm, 1e-8))[N_FFT:N_FFT + length]


def smooth(values, width, axis):
    """A moving average of the given width along one axis."""
    pad = [(0, 0)] * values.ndim
    pad[axis] = (width // 2 + 1, width // 2)
    total = np.cumsum(np.pad(values, pad, mode="edge"), axis=axis)
    return (np.take(total, range(width, total.shape[axis]), axis=axis) - np.take(total, range(0, total.shape[axis] - width), axis=axis)) / width


def masks(left, right):
    """The four stems' shares of each spectrum bin; they add up to one."""
    magnitude = np.abs(left) + np.abs(right)
    across_time = smooth(magnitude, 17, 0)
    across_freq = smooth(magnitude, 17, 1)
    percussive = across_freq ** 2 / (across_time ** 2 + across_freq ** 2 + 1e-12)
    harmonic = 1 - percussive
    freqs = np.fft.rfftfreq(N_FFT, 1 / RATE)
    low = np.clip((180 - freqs) / 60, 0, 1)
    voice_band = ((freqs > 200) & (freqs < 6000)).astype(np.float32)
    mid, side = np.abs(left + right) ** 2, np.abs(left - right) ** 2
    centre = mid / (mid + side + 1e-12)
    drums = percussive
    bass = harmonic * low
    vocals = harmonic * (1 - low) * voice_band * centre ** 2
    return {"Drums": drums, "Bass": bass, "Vocals": vocals, "Other": 1 - drums - bass - vocals}


def split(audio, progress=lambda fraction: None):
    """frames x 2 audio into {role: frames x 2}, adding up to the input."""
    left, right = stft(audio[:, 0]), stft(audio[:, 1])
    progress(0.3)
    shares = masks(left, right)
    stems = {}
    for n, role in enumerate(ROLES):
        stems[role] = np.stack([istft(left * shares[role], len(audio)), istft(right * shares[role], len(audio))], axis=1)
        progress(0.4 + 0.15 * n)
    return stems


def peaks(audio, count=400):
    """The loudest sample in each of count slices, for the page's preview."""
    level = np.abs(audio).max(axis=1)
    return [round(float(s.max()), 4) if len(s) else 0.0 for s in np.array_split(level, count)]


def main(argv):
    source, stem_dir = argv
    os.makedirs(stem_dir, exist_ok=True)
    emit("progress", text="Reading the track…", progress=0.02)
    audio = helper_io.read_library(source)

    def progress(fraction):
        print(f"[stems] {int(fraction * 100)}%", file=sys.stderr, flush=True)
        emit("progress", text="Separating the stems…", progress=round(fraction * 0.95, 3))

    stems = split(audio, progress)
    done = []
    for role in ROLES:
        path = os.path.join(stem_dir, role + ".wav")
        helper_io.write(path, stems[role])
        emit("stemPeaks", role=role, peaks=peaks(stems[role]))
        preview = os.path.join(stem_dir, f"preview-{role}.wav")
        helper_io.write(preview, stems[role])
        emit("stemAudio", path=preview, role=role, start=0.0, duration=round(len(audio) / RATE, 4))
        done.append({"path": path, "role": role})
    emit("complete", stems=done)


if __name__ == "__main__":
    helper_io.run(main)
