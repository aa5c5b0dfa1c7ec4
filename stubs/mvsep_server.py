"""Stand-in of MVSEP's API server (MVSEP's servers cannot be reached here), for tests and tries of mvsep_worker.py.

python3 stubs/mvsep_server.py --port PORT --token TOKEN   (listens on 127.0.0.1; point the app at it with
DISCO_PREP_MVSEP_URL=http://127.0.0.1:PORT)
POST /api/separation/create (multipart: api_token, sep_type, output_format, audiofile) answers {"success": true,
"data": {"hash", "link"}}; GET /api/separation/get?hash=... answers the job's "status" (waiting, processing, done,
failed, not_found) and, once done, data.files with each stem's url and type; GET /files/HASH/NAME serves a stem.
Tokens other than the one it was started with are refused. The work is real: after a short "processing" status,
the upload is split with the separate.py stand-in's code.
"""
import argparse
import email.parser
import email.policy
import json
import os
import sys
import tempfile
import threading
import time
import urllib.parse
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path[:0] = [HERE, os.path.join(os.path.dirname(HERE), "src", "Resources")]
import helper_io  # noqa: E402
import separate  # noqa: E402


class MvsepServer(ThreadingHTTPServer):
    def __init__(self, port, token, processing_seconds=1.0):
        super().__init__(("127.0.0.1", port), Handler)
        self.token, self.processing_seconds = token, processing_seconds
        self.folder = tempfile.mkdtemp(prefix="mvsep-")
        self.jobs, self.uploads = {}, 0

    def base(self):
        return f"http://127.0.0.1:{self.server_address[1]}"

    def work(self, job_hash, upload):
        job = self.jobs[job_hash]
        job["status"] = "processing"
        time.sleep(self.processing_seconds)
        try:
            audio, _ = helper_io.read(upload)
            files = []
            for role, stem in separate.split(audio).items():
                helper_io.write(os.path.join(self.folder, job_hash, role + ".wav"), stem)
                files.append({"type": role, "url": f"{self.base()}/files/{job_hash}/{role}.wav"})
            job.update(status="done", files=files)
        except Exception as error:  # the job fails with the reason, as MVSEP's do
            job.update(status="failed", message=f"the file could not be processed ({error})")


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        data = json.dumps(body).encode() if kind == "application/json" else body
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != "/api/separation/create":
            return self.answer(404, {"success": False, "errors": ["Not found"]})
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            f"Content-Type: {self.headers['Content-Type']}\r\n\r\n".encode() + raw)
        form = {part.get_param("name", header="content-disposition"): part for part in message.iter_parts()}
        if "api_token" not in form or form["api_token"].get_content().strip() != self.server.token:
            return self.answer(401, {"success": False, "errors": ["Invalid API token"]})
        if "audiofile" not in form or "sep_type" not in form or "output_format" not in form:
            return self.answer(400, {"success": False, "errors": ["audiofile, sep_type and output_format are required"]})
        job_hash = uuid.uuid4().hex
        os.makedirs(os.path.join(self.server.folder, job_hash))
        upload = os.path.join(self.server.folder, job_hash, "upload")
        with open(upload, "wb") as f:
            f.write(form["audiofile"].get_payload(decode=True))
        self.server.uploads += 1
        self.server.jobs[job_hash] = {"status": "waiting"}
        threading.Thread(target=self.server.work, args=(job_hash, upload), daemon=True).start()
        self.answer(200, {"success": True, "data": {"hash": job_hash, "link": f"{self.server.base()}/result/{job_hash}"}})

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path == "/api/separation/get":
            job = self.server.jobs.get(urllib.parse.parse_qs(url.query).get("hash", [""])[0])
            if job is None:
                return self.answer(200, {"success": False, "status": "not_found", "data": {"message": "Separation not found"}})
            data = {"files": job["files"]} if job["status"] == "done" else {"message": job.get("message", "")}
            return self.answer(200, {"success": True, "status": job["status"], "data": data})
        parts = url.path.split("/")
        if len(parts) == 4 and parts[1] == "files" and parts[2] in self.server.jobs and "/" not in parts[3] and parts[3] != "upload":
            path = os.path.join(self.server.folder, parts[2], parts[3])
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.answer(200, f.read(), "audio/wav")
        self.answer(404, {"success": False, "errors": ["Not found"]})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--token", required=True)
    parser.add_argument("--processing-seconds", type=float, default=2.0)
    options = parser.parse_args()
    server = MvsepServer(options.port, options.token, options.processing_seconds)
    print(f"MVSEP stand-in on {server.base()}", flush=True)
    server.serve_forever()
