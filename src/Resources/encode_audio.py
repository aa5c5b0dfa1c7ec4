"""Encodes an export with ffmpeg.

encode_audio.py INPUT ENCODED FORMAT OPTIONS_JSON DESTINATION [--warped-source]
FORMAT is wav, aiff, flac or mp3 (16-bit PCM where the format has a bit depth). OPTIONS_JSON may hold
"bitrate" (mp3, kbit/s), "title" and "artist" (tags), and "dj": {"bpm", "firstBeat"} for the DJ software.
With --warped-source, INPUT is a library WAV: one normalization gain is applied when its peak is above 1.
ENCODED is written; DESTINATION is where the app then puts it (the path the DJ software is told). Prints one
JSON object whose "dj" says what was handed to the DJ software (null when nothing was).
"""
import json
import os
import subprocess
import sys
import tempfile

import numpy as np

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import dj_metadata  # noqa: E402
import helper_io  # noqa: E402

CODECS = {"wav": ["-c:a", "pcm_s16le", "-f", "wav"], "aiff": ["-c:a", "pcm_s16be", "-f", "aiff"],
          "flac": ["-c:a", "flac", "-f", "flac"], "mp3": ["-c:a", "libmp3lame", "-f", "mp3"]}


def pcm16_copy(source, dest):
    """The library WAV as 16-bit PCM, scaled by one gain when its peak is above 1; returns its length in seconds."""
    audio = helper_io.read_library(source)
    peak = float(np.max(np.abs(audio))) if len(audio) else 0.0
    if peak > 1:
        audio = audio * (0.99999976 / peak)
    pcm = np.clip(np.round(audio * 32767.0), -32768, 32767).astype("<i2")
    with open(dest, "wb") as f:
        f.write(helper_io.header(pcm.nbytes, bits=16))
        f.write(pcm.tobytes())
    return len(audio) / helper_io.RATE


def main(argv):
    warped = "--warped-source" in argv
    args = [a for a in argv if a != "--warped-source"]
    if len(args) != 5 or args[2] not in CODECS:
        raise ValueError("usage: encode_audio.py INPUT ENCODED wav|aiff|flac|mp3 OPTIONS_JSON DESTINATION [--warped-source]")
    source, encoded, fmt, options, destination = args
    options = json.loads(options or "{}") or {}
    with tempfile.TemporaryDirectory() as work:
        if warped:
            pcm = os.path.join(work, "warped.wav")
            length = pcm16_copy(source, pcm)
            source = pcm
        else:
            length = None
        command = [helper_io.find_tool("ffmpeg"), "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                   "-i", source, "-map_metadata", "-1"]
        for tag in ("title", "artist"):
            if options.get(tag):
                command += ["-metadata", f"{tag}={options[tag]}"]
        command += CODECS[fmt]
        if fmt == "mp3":
            command += ["-b:a", f"{int(options.get('bitrate') or 320)}k"]
        run = subprocess.run(command + [encoded], capture_output=True, text=True)
        if run.returncode != 0:
            raise RuntimeError(run.stderr.strip() or f"ffmpeg stopped (exit {run.returncode})")
    dj = None
    if isinstance(options.get("dj"), dict) and options["dj"].get("bpm"):
        if length is None:
            length = float(subprocess.run([helper_io.find_tool("ffprobe"), "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", encoded],
                                          capture_output=True, text=True).stdout.strip() or 0)
        # The entry names the file where the app then puts it.
        dj = dj_metadata.hand_off(dj_metadata.entry(destination, os.path.getsize(encoded), float(options["dj"]["bpm"]),
                                                    options["dj"].get("firstBeat"), length, options.get("title"), options.get("artist")))
    print(json.dumps({"format": fmt, "dj": dj}), flush=True)


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except Exception as error:
        print(str(error), file=sys.stderr)
        sys.exit(1)
