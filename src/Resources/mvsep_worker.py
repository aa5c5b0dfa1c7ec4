"""Splits a track into four stems through MVSEP's API.

mvsep_worker.py INPUT STEMDIR SIDECAR.mvsep.json, with the API key as {"key": ...} on stdin.
It uploads INPUT (POST <base>/api/separation/create), asks for the job (GET <base>/api/separation/get?hash=...)
until it is done, and downloads the four stems into STEMDIR, printing the lines MainForm reads from separate.py.
The sidecar keeps the job's hash for this input, so a second run picks up the same job instead of uploading
again; a failed job clears it. The base address is https://mvsep.com unless DISCO_PREP_MVSEP_URL names another.
"""
import json
import os
import sys
import time
import urllib.error
import urllib.parse
import urllib.request
import uuid

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from helper_io import emit, run  # noqa: E402

BASE = (os.environ.get("DISCO_PREP_MVSEP_URL") or "https://mvsep.com").rstrip("/")
SEP_TYPE = "20"        # Demucs4 HT: vocals, drums, bass, other
OUTPUT_FORMAT = "1"    # WAV, 16-bit
ROLES = ("Drums", "Bass", "Other", "Vocals")
WAIT_SECONDS = 6 * 3600


def call(request):
    """The server's JSON answer; a refusal raises with the server's reason."""
    try:
        with urllib.request.urlopen(request, timeout=600) as response:
            answer = json.load(response)
    except urllib.error.HTTPError as error:
        try:
            answer = json.load(error)
        except ValueError:
            raise RuntimeError(f"MVSEP answered {error.code}.") from None
    if not answer.get("success", False):
        raise RuntimeError("MVSEP refused the job: " + reason(answer))
    return answer


def reason(answer):
    errors = answer.get("errors") or []
    data = answer.get("data") if isinstance(answer.get("data"), dict) else {}
    return "; ".join(map(str, errors)) or data.get("message") or answer.get("message") or "no reason given"


def upload(source, key):
    boundary = uuid.uuid4().hex
    fields = {"api_token": key, "sep_type": SEP_TYPE, "output_format": OUTPUT_FORMAT}
    body = b"".join(f'--{boundary}\r\nContent-Disposition: form-data; name="{k}"\r\n\r\n{v}\r\n'.encode() for k, v in fields.items())
    with open(source, "rb") as f:
        body += (f'--{boundary}\r\nContent-Disposition: form-data; name="audiofile"; filename="{os.path.basename(source)}"\r\n'
                 f"Content-Type: application/octet-stream\r\n\r\n").encode() + f.read() + f"\r\n--{boundary}--\r\n".encode()
    request = urllib.request.Request(BASE + "/api/separation/create", data=body,
                                     headers={"Content-Type": f"multipart/form-data; boundary={boundary}"})
    return call(request)["data"]["hash"]


def role_of(entry):
    text = " ".join(str(entry.get(k, "")) for k in ("type", "name", "url")).lower()
    return next((role for role in ROLES if role.lower() in text), None)


def main(argv):
    source, stem_dir, sidecar = argv
    key = json.load(sys.stdin).get("key") or ""
    os.makedirs(stem_dir, exist_ok=True)
    this_input = {"size": os.path.getsize(source)}
    try:
        with open(sidecar) as f:
            job = json.load(f)
    except (OSError, ValueError):
        job = {}
    if job.get("hash") and job.get("size") == this_input["size"]:
        emit("progress", text="Picking up the MVSEP job that was already sent…", progress=0.1)
        job_hash = job["hash"]
    else:
        emit("progress", text="Uploading the track to MVSEP…", progress=0.02)
        job_hash = upload(source, key)
        with open(sidecar, "w") as f:
            json.dump({"hash": job_hash, **this_input}, f)
    started, polls = time.time(), 0
    while True:
        query = urllib.parse.urlencode({"hash": job_hash})
        try:
            answer = call(BASE + "/api/separation/get?" + query)
        except RuntimeError:
            os.remove(sidecar)
            raise
        status = answer.get("status")
        print(f"[stems] MVSEP: {status}", file=sys.stderr, flush=True)
        if status == "done":
            break
        if status in ("failed", "not_found"):
            os.remove(sidecar)
            raise RuntimeError("MVSEP could not split the track: " + reason(answer))
        if time.time() - started > WAIT_SECONDS:
            raise RuntimeError("MVSEP did not finish the job in time; try again later to pick it up.")
        emit("progress", text=f"MVSEP is splitting the track ({status})…", progress=round(min(0.8, 0.1 + 0.01 * polls), 3))
        polls += 1
        time.sleep(min(5, 1 + polls))
    files = {role_of(entry): entry["url"] for entry in answer["data"].get("files", [])}
    stems = []
    for n, role in enumerate(ROLES):
        if role not in files:
            raise RuntimeError(f"MVSEP's answer has no {role.lower()} stem.")
        emit("progress", text=f"Downloading the {role.lower()} stem…", progress=round(0.8 + 0.05 * n, 3))
        path = os.path.join(stem_dir, role + os.path.splitext(urllib.parse.urlparse(files[role]).path)[1])
        with urllib.request.urlopen(files[role], timeout=600) as response, open(path, "wb") as out:
            while chunk := response.read(1 << 20):
                out.write(chunk)
        stems.append({"path": path, "role": role})
    emit("complete", stems=stems)


if __name__ == "__main__":
    run(main)
