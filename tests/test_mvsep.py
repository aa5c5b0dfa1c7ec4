"""mvsep_worker.py against the stand-in of MVSEP's server on 127.0.0.1."""
import json
import os
import subprocess
import sys
import threading

import numpy as np
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path[:0] = [os.path.join(ROOT, "stubs"), os.path.join(ROOT, "src", "Resources")]
import helper_io  # noqa: E402
from mvsep_server import MvsepServer  # noqa: E402


@pytest.fixture
def server():
    server = MvsepServer(0, "good-key", processing_seconds=0.5)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    yield server
    server.shutdown()


def split(server, source, tmp_path, key="good-key"):
    sidecar = os.path.splitext(source)[0] + ".mvsep.json"
    done = subprocess.run([sys.executable, "-B", os.path.join(ROOT, "src", "Resources", "mvsep_worker.py"), source,
                           str(tmp_path / "stems"), sidecar], input=json.dumps({"key": key}), capture_output=True,
                          text=True, env={**os.environ, "DISCO_PREP_MVSEP_URL": server.base()}, timeout=120)
    return done.returncode, [json.loads(line) for line in done.stdout.splitlines()], sidecar


@pytest.fixture
def track(tmp_path):
    t = np.arange(44100 * 2) / 44100
    path = str(tmp_path / "track.wav")
    helper_io.write(path, np.stack([np.sin(2 * np.pi * 220 * t), np.sin(2 * np.pi * 330 * t)], axis=1).astype(np.float32) * 0.3)
    return path


def test_an_upload_brings_back_four_stems_and_a_second_run_fetches_the_same_job(server, track, tmp_path):
    code, lines, sidecar = split(server, track, tmp_path)
    assert code == 0
    stems = lines[-1]["stems"]
    assert [s["role"] for s in stems] == ["Drums", "Bass", "Other", "Vocals"]
    total = sum(helper_io.read_library(s["path"]) for s in stems)
    assert np.abs(total - helper_io.read_library(track)).max() < 1e-5

    code, lines, _ = split(server, track, tmp_path)
    assert code == 0 and lines[-1]["kind"] == "complete"
    assert server.uploads == 1
    assert lines[0]["text"].startswith("Picking up")


def test_a_refused_key_ends_in_the_servers_reason(server, track, tmp_path):
    code, lines, sidecar = split(server, track, tmp_path, key="wrong")
    assert code != 0
    assert lines[-1] == {"kind": "error", "text": "MVSEP refused the job: Invalid API token"}
    assert not os.path.exists(sidecar) and server.uploads == 0


def test_a_failed_job_ends_in_an_error_and_clears_the_sidecar(server, tmp_path):
    broken = tmp_path / "broken.wav"
    broken.write_bytes(b"not a wav at all")
    code, lines, sidecar = split(server, str(broken), tmp_path)
    assert code != 0 and lines[-1]["text"].startswith("MVSEP could not split the track: the file could not be processed")
    assert not os.path.exists(sidecar)
