"""Finds a track's beats and warps it (or its four stems) to a tempo.

analyse --input WAV --analysis FILE
    Beats and tempo with aubio on the whole mix, and the musical 1 (the first downbeat): the beat of the bar where
    the low band is strongest. Prints progress, a preview analysis early, then the analysis; writes it to FILE.
warp --input WAV --analysis FILE --output OUT --bpm N --mode groove|grid [--first-index N] --edits EDITS
     [--stem IN --stem-out OUT] x4
    groove: the whole track by one ratio (source tempo to target). grid: each beat, after the page's edits, onto
    an even grid at the target tempo. Rubber Band's R3 engine does the stretching; with stems, the same map goes
    to each stem. Prints {"kind": "warped", "metadata": {...}}.
"""
import argparse
import json
import os
import subprocess
import sys
import tempfile

import numpy as np

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import helper_io  # noqa: E402
from helper_io import RATE, emit  # noqa: E402

BEATS_PER_BAR = 4
HOP = 512


def low_band_strength(mono, beats):
    """The energy under 150 Hz in the 93 ms after each beat."""
    size = 4096
    window = np.hanning(size)
    low = int(150 * size / RATE)
    out = []
    for t in beats:
        start = int(t * RATE)
        frame = mono[start:start + size]
        if len(frame) < size:
            frame = np.pad(frame, (0, size - len(frame)))
        out.append(float(np.sum(np.abs(np.fft.rfft(frame * window))[1:low + 1] ** 2)))
    return np.array(out)


def describe(beats, mono, duration):
    """The analysis the page and warp read: beats, tempo and the musical 1."""
    beats = [round(b, 4) for b in beats]
    bpm = 0.0
    if len(beats) > 1:
        # Each gap, in median gaps, numbers a beat from the one before (a missed beat leaves a gap of two); a line
        # through them gives the period.
        gaps = np.diff(beats)
        numbers = np.concatenate(([0], np.cumsum(np.maximum(1, np.round(gaps / float(np.median(gaps)))))))
        bpm = 60.0 / float(np.polyfit(numbers, beats, 1)[0])
    strength = low_band_strength(mono, beats)
    phases = [strength[p::BEATS_PER_BAR].mean() if len(strength[p::BEATS_PER_BAR]) else 0 for p in range(BEATS_PER_BAR)]
    first = int(np.argmax(phases)) if len(beats) >= BEATS_PER_BAR else 0
    return {"beats": beats, "bpm": round(bpm, 3), "firstIndex": first, "downbeat": beats[first] if beats else 0.0,
            "beatsPerBar": BEATS_PER_BAR, "duration": round(duration, 4)}


def analyse(args):
    import aubio
    if os.environ.get("SLEEVE_DISABLE_DRUM_BEATS") != "1":
        print("[beats] the drums helper needs its drums model, which is not installed here; "
              "finding the beats in the whole mix", file=sys.stderr, flush=True)
    mono = helper_io.read_library(args.input).mean(axis=1).astype(np.float32)
    duration = len(mono) / RATE
    tracker = aubio.tempo("default", 2 * HOP, HOP, RATE)
    hops = len(mono) // HOP
    step = max(1, hops // 20)
    beats = []
    for i in range(hops):
        if tracker(mono[i * HOP:(i + 1) * HOP])[0]:
            beats.append(float(tracker.get_last_s()))
        if i % step == 0:
            emit("progress", text="Finding beats…", progress=round(0.9 * i / hops, 3))
        if i == hops // 3 and len(beats) > BEATS_PER_BAR:
            emit("previewAnalysis", analysis=describe(beats, mono, duration))
    if len(beats) < 2:
        raise ValueError("No beats were found in this track.")
    analysis = describe(beats, mono, duration)
    with open(args.analysis, "w") as f:
        json.dump(analysis, f)
    emit("analysis", analysis=analysis)


def grid_map(beats, args, edits, analysis, duration):
    """(source seconds, target seconds) points that put the beats on an even grid, and the output's length."""
    first = args.first_index if args.first_index is not None else analysis.get("firstIndex", 0)
    first = min(max(first, 0), len(beats) - 1)
    period = 60.0 / args.bpm
    positions = np.arange(len(beats), dtype=float) - first
    # From a bar reset on, the count starts a new bar: that beat moves to the next bar line.
    for reset in sorted(set(edits.get("barResets") or [])):
        if first < reset < len(beats):
            shift = -positions[reset] % BEATS_PER_BAR
            positions[reset:] += shift
    origin = edits.get("origin")
    origin = beats[first] if origin is None else origin
    targets = origin + positions * period
    # With anchors, only the anchored beats (and the first) are pinned; the rest follow between them.
    anchors = sorted(set(i for i in (edits.get("anchors") or []) if 0 <= i < len(beats)) | {first})
    chosen = anchors if len(anchors) > 1 else range(len(beats))
    points = []
    for i in chosen:
        if targets[i] > 0 and beats[i] > 0 and (not points or (beats[i] > points[-1][0] and targets[i] > points[-1][1])):
            points.append((beats[i], targets[i]))
    if not points:
        raise ValueError("The beats can't be placed on the grid.")
    # The tail after the last beat keeps the overall tempo change.
    ratio = args.bpm / analysis["bpm"]
    length = points[-1][1] + max(0.0, duration - points[-1][0]) / ratio
    return points, length, float(targets[first])


def stretch(source, dest, rubberband_args, work):
    """Rubber Band R3 on one file; the result becomes a standard library WAV."""
    out = os.path.join(work, "stretched.wav")
    run = subprocess.run([helper_io.find_tool("rubberband"), "-3", "-q", *rubberband_args, source, out],
                         capture_output=True, text=True)
    if run.returncode != 0 or not os.path.exists(out):
        raise RuntimeError("Rubber Band could not stretch the audio: " + (run.stderr.strip() or f"exit {run.returncode}"))
    audio, _ = helper_io.read(out)
    helper_io.write(dest, audio)
    return len(audio)


def warp(args):
    with open(args.analysis) as f:
        analysis = json.load(f)
    with open(args.edits) as f:
        edits = json.load(f)
    beats = np.array(edits.get("beats") or analysis["beats"], dtype=float)
    offsets = edits.get("offsets") or []
    beats[:min(len(offsets), len(beats))] += np.array(offsets[:len(beats)], dtype=float)
    if len(args.stem) != len(args.stem_out) or len(args.stem) not in (0, 4):
        raise ValueError("Warping stems needs four --stem and --stem-out pairs.")
    jobs = list(zip(args.stem, args.stem_out)) or [(args.input, args.output)]
    frames = len(helper_io.read_library(jobs[0][0]))
    duration = frames / RATE
    ratio = args.bpm / analysis["bpm"]
    with tempfile.TemporaryDirectory() as work:
        if args.mode == "groove":
            rubberband_args = ["-T", repr(ratio)]
            grid_start = beats[analysis.get("firstIndex", 0)] / ratio
        else:
            points, length, grid_start = grid_map(beats, args, edits, analysis, duration)
            timemap = os.path.join(work, "timemap.txt")
            with open(timemap, "w") as f:
                f.writelines(f"{int(round(s * RATE))} {int(round(t * RATE))}\n" for s, t in points)
            rubberband_args = ["-M", timemap, "-D", repr(length)]
        for n, (source, dest) in enumerate(jobs):
            emit("progress", text="Warping with Rubber Band R3…" if len(jobs) == 1 else f"Re-timing stem {n + 1} of 4…",
                 progress=round(n / len(jobs), 3))
            out_frames = stretch(source, dest, rubberband_args, work)
    emit("warped", metadata={"bpm": args.bpm, "sourceBpm": analysis["bpm"], "mode": args.mode,
                             "frames": out_frames, "duration": round(out_frames / RATE, 4),
                             "gridStart": round(float(grid_start), 4)})


def main(argv):
    parser = argparse.ArgumentParser()
    parser.add_argument("operation", choices=["analyse", "warp"])
    parser.add_argument("--input", required=True)
    parser.add_argument("--analysis", required=True)
    parser.add_argument("--output")
    parser.add_argument("--bpm", type=float)
    parser.add_argument("--mode", choices=["groove", "grid"], default="groove")
    parser.add_argument("--first-index", type=int)
    parser.add_argument("--edits")
    parser.add_argument("--stem", action="append", default=[])
    parser.add_argument("--stem-out", action="append", default=[])
    args = parser.parse_args(argv)
    if args.operation == "analyse":
        analyse(args)
    else:
        warp(args)


if __name__ == "__main__":
    helper_io.run(main)
