"""The helper scripts through their command lines, on audio the tests make."""
import json
import os
import subprocess
import sys
import xml.etree.ElementTree as ET

import numpy as np
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
RESOURCES = os.path.join(ROOT, "src", "Resources")
sys.path.insert(0, RESOURCES)
import disco_worker  # noqa: E402
import helper_io  # noqa: E402

RATE = 44100


def run(script, *args, env=None):
    """Runs a helper as MainForm does (or, for the stand-in in stubs/, beside the helpers); returns exit, lines, stderr."""
    path = os.path.join(ROOT, "stubs", script) if script == "separate.py" else os.path.join(RESOURCES, script)
    done = subprocess.run([sys.executable, "-B", path, *map(str, args)], capture_output=True, text=True,
                          env={**os.environ, "PYTHONPATH": RESOURCES, **(env or {})})
    lines = [json.loads(line) for line in done.stdout.splitlines() if line.startswith("{")]
    return done.returncode, lines, done.stderr


def click_track(path, bpm=120.0, seconds=20.0, drums=True):
    """Noise with a hit on every beat from 0.5 s; the second beat of each bar carries a strong low note."""
    rng = np.random.default_rng(1)
    x = (0.02 * rng.standard_normal(int(RATE * seconds))).astype(np.float32)
    n = np.arange(4000)
    for i, beat in enumerate(np.arange(0.5, seconds, 60 / bpm)):
        s = int(beat * RATE)
        hit = np.exp(-n / 400) * ((0.9 if i % 4 == 1 else 0.3) * np.sin(2 * np.pi * 55 * n / RATE)
                                  + (0.4 * rng.standard_normal(len(n)) if drums else 0))
        seg = x[s:s + len(n)]
        seg += hit[:len(seg)].astype(np.float32)
    helper_io.write(str(path), np.stack([x, x], axis=1))
    return str(path)


@pytest.fixture(scope="module")
def analysed(tmp_path_factory):
    folder = tmp_path_factory.mktemp("track")
    track = click_track(folder / "track.wav", bpm=124.0, seconds=30.0)
    analysis = folder / "track.beats.json"
    code, lines, _ = run("disco_worker.py", "analyse", "--input", track, "--analysis", analysis)
    assert code == 0
    return track, analysis, lines


def test_analyse_finds_the_tempo_and_the_musical_1(analysed):
    _, analysis_file, lines = analysed
    kinds = [line["kind"] for line in lines]
    assert "progress" in kinds and "previewAnalysis" in kinds and kinds[-1] == "analysis"
    analysis = lines[-1]["analysis"]
    # aubio's beats sit on 512-sample hops, so their gaps alternate around the true period of 60 / 124 s.
    assert analysis["bpm"] == pytest.approx(124, abs=0.3)
    assert len(analysis["beats"]) > 50
    # The strong low note falls on the second beat of each bar: the musical 1 is one of those beats.
    bar = 4 * 60 / 124
    off = (analysis["downbeat"] - 0.5 - bar / 4) % bar
    assert min(off, bar - off) < 0.03
    with open(analysis_file) as f:
        assert json.load(f) == analysis


def test_groove_warp_changes_the_length_by_the_tempo_ratio(analysed, tmp_path):
    track, analysis, lines = analysed
    edits = tmp_path / "edits.json"
    edits.write_text(json.dumps({"offsets": [], "anchors": []}))
    out = tmp_path / "warped.wav"
    code, lines, _ = run("disco_worker.py", "warp", "--input", track, "--analysis", analysis, "--output", out,
                         "--bpm", 150, "--mode", "groove", "--edits", edits)
    assert code == 0
    metadata = lines[-1]["metadata"]
    frames = len(helper_io.read_library(str(out)))
    assert metadata["frames"] == frames and metadata["mode"] == "groove"
    assert frames / (30 * RATE) == pytest.approx(metadata["sourceBpm"] / 150, rel=0.01)


def test_grid_warp_puts_each_stem_on_an_even_grid(analysed, tmp_path):
    track, analysis, _ = analysed
    edits = tmp_path / "edits.json"
    edits.write_text(json.dumps({"offsets": [], "anchors": []}))
    pairs = []
    for n in range(4):
        pairs += ["--stem", track, "--stem-out", tmp_path / f"stem-{n}.wav"]
    code, lines, _ = run("disco_worker.py", "warp", "--input", track, "--analysis", analysis, "--output", tmp_path / "unused.wav",
                         "--bpm", 128, "--mode", "grid", "--edits", edits, *pairs)
    assert code == 0 and lines[-1]["kind"] == "warped"
    assert not (tmp_path / "unused.wav").exists()
    lengths = {len(helper_io.read_library(str(tmp_path / f"stem-{n}.wav"))) for n in range(4)}
    assert len(lengths) == 1
    code, lines, _ = run("disco_worker.py", "analyse", "--input", tmp_path / "stem-0.wav", "--analysis", tmp_path / "again.json")
    beats = np.array(lines[-1]["analysis"]["beats"])
    gaps = np.diff(beats[beats > lines[-1]["analysis"]["downbeat"]])
    assert np.median(np.abs(gaps - 60 / 128)) < 0.015


def test_grid_edits_move_beats_after_a_bar_reset_and_pin_only_anchors():
    class Args:
        bpm, first_index = 120.0, 0
    beats = [1.0, 1.5, 2.0, 2.6, 3.1, 3.6]
    analysis = {"bpm": 120.0, "firstIndex": 0}
    points, length, start = disco_worker.grid_map(beats, Args, {"barResets": [2]}, analysis, 5.0)
    # Beat 2 starts a new bar: it moves from grid position 2 to 4, and the beats after it follow.
    assert [t for _, t in points] == [1.0, 1.5, 3.0, 3.5, 4.0, 4.5]
    assert start == 1.0 and length == pytest.approx(4.5 + 1.4)
    points, _, _ = disco_worker.grid_map(beats, Args, {"anchors": [4], "origin": 0.5}, analysis, 5.0)
    assert points == [(1.0, 0.5), (3.1, 2.5)]


def stems_for_edit(folder, drums=True):
    track = helper_io.read_library(click_track(folder / "mix.wav", drums=drums))
    paths = {}
    for n, role in enumerate(["drums", "bass", "other", "vocals"]):
        paths[role] = str(folder / f"{role}.wav")
        helper_io.write(paths[role], (track if role == "drums" and drums else track * 0.3)[:len(track) - 1000 * n])
    if not drums:
        helper_io.write(paths["drums"], np.zeros((len(track), 2), np.float32))
    return [a for role, path in paths.items() for a in ("--stem", f"{role}={path}")]


def test_dj_edit_keeps_every_stem_aligned_and_plays_only_the_drums_in_a_beats_intro(tmp_path):
    stems = stems_for_edit(tmp_path)
    out = tmp_path / "edit"
    out.mkdir()
    code, lines, _ = run("dj_edit.py", "--bpm", 120, "--downbeat", 1.0, "--bars", 2, "--variant", "auto", "--outro", 1,
                         "--bass", 0, "--out-dir", out, *stems)
    assert code == 0
    result = lines[-1]
    assert result["kind"] == "result" and result["edit"]["variant"] == "beats" and result["analysis"]["drumsAtDownbeat"]
    audio = {role: helper_io.read_library(path) for role, path in result["files"].items()}
    assert len({len(a) for a in audio.values()}) == 1
    intro = int(result["edit"]["introSeconds"] * RATE)
    assert np.abs(audio["drums"][:intro]).max() > 0.1
    assert all(np.abs(audio[role][:intro]).max() == 0 for role in ("bass", "other", "vocals"))
    assert len(audio["drums"]) / RATE == pytest.approx(result["edit"]["duration"], abs=0.001)


def test_dj_edit_without_drums_at_the_downbeat_plays_all_stems_and_refuses_a_missing_stem(tmp_path):
    stems = stems_for_edit(tmp_path, drums=False)
    code, lines, _ = run("dj_edit.py", "--bpm", 120, "--downbeat", 1.0, "--bars", 2, "--variant", "auto", "--outro", 0,
                         "--bass", 0, "--out-dir", tmp_path, *stems)
    assert code == 0 and lines[-1]["edit"]["variant"] == "full" and lines[-1]["edit"]["outroAt"] is None
    code, lines, _ = run("dj_edit.py", "--bpm", 120, "--downbeat", 1.0, "--bars", 2, "--variant", "beats", "--outro", 0,
                         "--bass", 0, "--out-dir", tmp_path, *stems[:6])
    assert code != 0 and lines[-1] == {"kind": "error", "text": "The DJ edit needs the drums, bass, other and vocals stems."}


def vdj_env(tmp_path, running):
    home = tmp_path / "vdj"
    (home / "Documents" / "VirtualDJ").mkdir(parents=True, exist_ok=True)
    database = home / "Documents" / "VirtualDJ" / "database.xml"
    if not database.exists():
        database.write_text('<?xml version="1.0" encoding="UTF-8"?>\n<VirtualDJ_Database Version="2024">\n</VirtualDJ_Database>\n')
    return {"DISCO_PREP_VDJ_HOME": str(home), "DISCO_PREP_SUPPORT": str(tmp_path), "DISCO_PREP_VDJ_RUNNING": running}, database


def test_each_export_format_reads_back_and_a_loud_warped_track_is_normalized(tmp_path):
    source = tmp_path / "warped.wav"
    helper_io.write(str(source), np.full((RATE, 2), 1.25, np.float32) * np.sin(np.arange(RATE) / 10)[:, None])
    env, _ = vdj_env(tmp_path, "0")
    for fmt, codec in (("wav", "pcm_s16le"), ("aiff", "pcm_s16be"), ("flac", "flac"), ("mp3", "mp3")):
        encoded = tmp_path / f"out.{fmt}"
        code, lines, stderr = run("encode_audio.py", source, encoded, fmt, json.dumps({"bitrate": 192}), tmp_path / f"Mix.{fmt}",
                                  "--warped-source", env=env)
        assert code == 0, stderr
        assert lines == [{"format": fmt, "dj": None}]
        probe = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "stream=codec_name,sample_rate,channels",
                                "-of", "csv=p=0", str(encoded)], capture_output=True, text=True).stdout.strip()
        assert probe == f"{codec},44100,2"
    audio, _ = helper_io.read(str(tmp_path / "out.wav"))
    assert np.abs(audio).max() == pytest.approx(1.0, abs=1e-4)


def test_virtualdj_entries_wait_while_it_runs_and_are_flushed_into_its_database(tmp_path):
    env, database = vdj_env(tmp_path, "1")
    source = tmp_path / "mix.wav"
    helper_io.write(str(source), np.zeros((RATE, 2), np.float32))
    options = json.dumps({"title": "Mix", "dj": {"bpm": 125, "firstBeat": 0.5}})
    code, lines, _ = run("encode_audio.py", source, tmp_path / "enc.mp3", "mp3", options, tmp_path / "Mix.mp3", env=env)
    assert code == 0 and lines[0]["dj"] == {"software": "VirtualDJ", "status": "pending"}
    assert ET.parse(database).getroot().find("Song") is None

    code, lines, _ = run("dj_metadata.py", "flush-virtualdj", env={**env, "DISCO_PREP_VDJ_RUNNING": "0"})
    assert lines == [{"added": 1}]
    song = ET.parse(database).getroot().find("Song")
    assert song.get("FilePath") == str(tmp_path / "Mix.mp3")
    assert song.find("Scan").get("Bpm") == "0.480000" and song.find("Poi").get("Pos") == "0.500000"
    assert not (tmp_path / "virtualdj-pending.json").exists()
    code, lines, _ = run("dj_metadata.py", "flush-virtualdj", env={**env, "DISCO_PREP_VDJ_RUNNING": "0"})
    assert lines == [{"added": 0}]


def test_the_graphics_card_check_allows_nothing_without_a_graphics_card_runtime(tmp_path):
    code, _, _ = run("gpu_check.py", "--out", tmp_path / "check.json", "--best-dir", tmp_path)
    verdict = json.loads((tmp_path / "check.json").read_text())
    assert code == 0 and verdict["allowed"] == [] and "CPU" in verdict["summary"]


def test_the_split_gives_four_stems_that_add_up_to_the_track(tmp_path):
    track = click_track(tmp_path / "track.wav", seconds=6)
    code, lines, stderr = run("separate.py", track, tmp_path / "stems")
    assert code == 0 and "[stems]" in stderr
    complete = lines[-1]
    assert complete["kind"] == "complete"
    assert [s["role"] for s in complete["stems"]] == ["Drums", "Bass", "Other", "Vocals"]
    total = sum(helper_io.read_library(s["path"]) for s in complete["stems"])
    assert np.abs(total - helper_io.read_library(track)).max() < 1e-5
    assert {line["role"] for line in lines if line["kind"] == "stemAudio"} == {"Drums", "Bass", "Other", "Vocals"}
