"""Converts an audio file into the app's standard library WAV: 44.1 kHz, stereo, 32-bit float.

Usage: convert_audio.py SOURCE DEST
Decodes with ffmpeg (beside this script, else on PATH). On failure it exits non-zero with the reason on stderr.
"""
import os
import subprocess
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import helper_io  # noqa: E402


def fail(reason):
    print(reason, file=sys.stderr)
    sys.exit(1)


def main(argv):
    if len(argv) != 3:
        fail("usage: convert_audio.py SOURCE DEST")
    source, dest = argv[1], argv[2]
    if not os.path.isfile(source):
        fail("The audio file is missing.")
    ffmpeg = helper_io.find_tool("ffmpeg")
    if not os.path.isabs(ffmpeg):
        fail("The audio decoder (ffmpeg) is missing.")
    # The WAV is written beside its destination first, so a failed run never leaves half a file in its place.
    temp = dest + ".partial"
    # ffmpeg decodes to raw samples; the header is written here, so the file has the plain float format.
    run = subprocess.Popen(
        [ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-i", source, "-vn", "-map", "0:a:0",
         "-ac", str(helper_io.CHANNELS), "-ar", str(helper_io.RATE), "-f", "f32le", "-"],
        stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    size = 0
    with open(temp, "wb") as out:
        out.write(helper_io.header(0))
        while chunk := run.stdout.read(1 << 20):
            out.write(chunk)
            size += len(chunk)
        out.seek(0)
        out.write(helper_io.header(size))
    errors = run.stderr.read().decode("utf-8", "replace")
    if run.wait() != 0 or size == 0:
        os.remove(temp)
        lines = [line.strip() for line in errors.splitlines() if line.strip()]
        fail("This file could not be read as audio" + (f" ({lines[-1]})." if lines else "."))
    os.replace(temp, dest)


if __name__ == "__main__":
    main(sys.argv)
