"""Builds a DJ intro (and with --outro 1 an outro) from a track's four stems.

dj_edit.py --bpm N --downbeat S --bars N --variant auto|beats|fill|intro|full --outro 0|1 --bass 0|1 --out-dir DIR
           [--first-beat S] [--outro-origin S] [--outro-at S] [--config FILE]
           --stem drums=PATH --stem bass=PATH --stem other=PATH --stem vocals=PATH

The edit replaces what comes before the downbeat (the musical 1) with `bars` bars of the chosen stems, looped from
the bars that follow the downbeat, then plays the track. The variant (or the config's "roles") says which stems
play in the intro: beats, the drums; intro, the drums and with --bass 1 the bass; fill, like beats with the bar
before the downbeat as its last bar; full, all four; auto, beats when the drums play at the downbeat, else full.
--first-beat puts the downbeat on the beat grid that starts there. The outro starts at --outro-at (else the end of
the last whole bar) and loops the same stems for `bars` bars from --outro-origin (else the bars before it).
Every stem keeps the same length. Prints one line: {"kind": "result", "files", "analysis", "edit"}.
"""
import argparse
import json
import os
import sys

import numpy as np

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import helper_io  # noqa: E402
from helper_io import RATE, emit  # noqa: E402

ROLES = ("drums", "bass", "other", "vocals")


def loop(audio, start, frames):
    """frames of audio from start on, repeated when the track ends sooner."""
    part = audio[max(0, start):max(0, start) + frames]
    if len(part) == 0:
        return np.zeros((frames, 2), np.float32)
    return np.resize(part, (frames, 2)) if len(part) < frames else part


def drums_at(drums, start, frames):
    """Whether the drums play in the bar from start: louder than a third of their level over the track."""
    overall = float(np.sqrt(np.mean(drums ** 2))) if len(drums) else 0.0
    bar = drums[start:start + frames]
    level = float(np.sqrt(np.mean(bar ** 2))) if len(bar) else 0.0
    return overall > 1e-4 and level > overall / 3


def main(argv):
    parser = argparse.ArgumentParser()
    parser.add_argument("--bpm", type=float, required=True)
    parser.add_argument("--downbeat", type=float, required=True)
    parser.add_argument("--bars", type=int, required=True)
    parser.add_argument("--variant", choices=["auto", "beats", "fill", "intro", "full"], default="auto")
    parser.add_argument("--outro", type=int, default=1)
    parser.add_argument("--bass", type=int, default=0)
    parser.add_argument("--out-dir", required=True)
    parser.add_argument("--first-beat", type=float)
    parser.add_argument("--outro-origin", type=float)
    parser.add_argument("--outro-at", type=float)
    parser.add_argument("--config")
    parser.add_argument("--stem", action="append", default=[])
    args = parser.parse_args(argv)
    stems = dict(s.split("=", 1) for s in args.stem)
    if sorted(stems) != sorted(ROLES):
        raise ValueError("The DJ edit needs the drums, bass, other and vocals stems.")
    if not 30 <= args.bpm <= 240 or not 1 <= args.bars <= 64:
        raise ValueError("The tempo or the number of bars is out of range.")
    audio = {role: helper_io.read_library(path) for role, path in stems.items()}
    length = max(len(a) for a in audio.values())
    audio = {role: np.pad(a, ((0, length - len(a)), (0, 0))) for role, a in audio.items()}

    beat = 60.0 / args.bpm
    downbeat = args.downbeat
    if args.first_beat is not None:
        downbeat = args.first_beat + round((downbeat - args.first_beat) / beat) * beat
    bar_frames = int(round(4 * beat * RATE))
    intro_frames = args.bars * bar_frames
    start = int(round(downbeat * RATE))
    if start >= length:
        raise ValueError("The downbeat is past the end of the track.")
    drums_play = drums_at(audio["drums"], start, bar_frames)

    variant = args.variant
    if args.config:
        with open(args.config) as f:
            roles = [r for r in json.load(f).get("roles", []) if r in ROLES]
    else:
        if variant == "auto":
            variant = "beats" if drums_play else "full"
        roles = {"beats": ["drums"], "fill": ["drums"], "intro": ["drums"] + (["bass"] if args.bass else []),
                 "full": list(ROLES)}[variant]

    whole_bars = (length - start) // bar_frames
    outro_at = int(round(args.outro_at * RATE)) if args.outro_at is not None else start + whole_bars * bar_frames
    outro_at = min(max(outro_at, start + bar_frames), length)
    origin = int(round(args.outro_origin * RATE)) if args.outro_origin is not None else outro_at - intro_frames

    files = {}
    silence = np.zeros((intro_frames, 2), np.float32)
    for role in ROLES:
        intro = loop(audio[role], start, intro_frames) if role in roles else silence
        if variant == "fill" and role in roles and start >= bar_frames:
            intro = np.concatenate([intro[:-bar_frames], audio[role][start - bar_frames:start]])
        parts = [intro, audio[role][start:outro_at if args.outro else length]]
        if args.outro:
            parts.append(loop(audio[role], origin, intro_frames) if role in roles else silence)
        edit = np.concatenate(parts)
        files[role] = os.path.join(args.out_dir, role + ".wav")
        helper_io.write(files[role], edit)
    frames = len(edit)  # the same for every stem
    emit("result", files=files,
         analysis={"bpm": args.bpm, "downbeat": round(downbeat, 4), "barSeconds": round(4 * beat, 4),
                   "drumsAtDownbeat": drums_play},
         edit={"variant": variant, "requested": args.variant, "roles": roles, "bars": args.bars,
               "introSeconds": round(intro_frames / RATE, 4), "outro": bool(args.outro),
               "outroAt": round(outro_at / RATE, 4) if args.outro else None, "duration": round(frames / RATE, 4)})


if __name__ == "__main__":
    helper_io.run(main)
