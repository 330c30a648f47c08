#!/usr/bin/env python3
# Stand-in for the ComfyUI backend (a renderer, not rebuilt here). Standard library only.
# Run by Python in place of ComfyUI's main.py, whose options it ignores. It makes input/ and
# output/ under its working directory, listens on 127.0.0.1:8188 and answers POST /prompt
# ({"prompt": <workflow>}) as ComfyUI does, then writes into output/ a .txt holding the
# workflow's prompt text (the first node input named "text") and a blank PNG of the workflow's
# "width" and "height" inputs (512 where absent). A LoadImage node whose image is not in input/
# gets the workflow refused (400), as ComfyUI refuses it.
import http.server, json, os, struct, uuid, zlib

counter = 0


def first_input(workflow, name):
    for node in workflow.values():
        if name in node.get("inputs", {}):
            return node["inputs"][name]
    return None


def png(width, height):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = (b"\0" + b"\xff" * 3 * width) * height
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def write(path, data):
    # Written under another name first, so a reader never sees a half-written file.
    with open(path + ".part", "wb") as f:
        f.write(data)
    os.replace(path + ".part", path)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        global counter
        if self.path != "/prompt":
            return self.answer(404, {"error": "not found"})
        workflow = json.loads(self.rfile.read(int(self.headers["Content-Length"])))["prompt"]
        errors = {key: {"errors": [{"message": "Invalid image file", "details": node["inputs"]["image"]}]}
                  for key, node in workflow.items()
                  if node.get("class_type") == "LoadImage"
                  and not os.path.isfile(os.path.join("input", node["inputs"]["image"]))}
        if errors:
            return self.answer(400, {"error": "Prompt outputs failed validation", "node_errors": errors})
        prompt_id = str(uuid.uuid4())
        self.answer(200, {"prompt_id": prompt_id, "number": counter, "node_errors": {}})
        counter += 1
        write(os.path.join("output", prompt_id + ".txt"), str(first_input(workflow, "text") or "").encode())
        size = [int(first_input(workflow, n) or 512) for n in ("width", "height")]
        write(os.path.join("output", prompt_id + ".png"), png(*size))

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


os.makedirs("input", exist_ok=True)
os.makedirs("output", exist_ok=True)
http.server.HTTPServer(("127.0.0.1", 8188), Handler).serve_forever()
