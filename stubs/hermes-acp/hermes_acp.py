#!/usr/bin/env python3
# Stands in for the Hermes ACP agent (venv/Scripts/hermes-acp.exe) under its restricted DaltaLor profile.
import json, os, re, subprocess, sys, uuid

VERBS = ("schreib", "erstelle", "ändere", "aendere", "speicher", "write", "create", "change", "save")
sessions, own_id = {}, 0


def send(message):
    sys.stdout.write(json.dumps(message) + "\n")
    sys.stdout.flush()


def messages():
    for line in sys.stdin.buffer:  # bytes: json detects (and drops) the BOM DaltaLor's client sends first
        try:
            yield json.loads(line)
        except ValueError:
            pass


incoming = messages()


def ask_client(method, params):
    """Sends one agent->client request and waits for its reply (other messages meanwhile are dropped)."""
    global own_id
    own_id += 1
    send({"jsonrpc": "2.0", "id": own_id, "method": method, "params": params})
    for message in incoming:
        if message.get("id") == own_id and "method" not in message:
            return message
    sys.exit(0)


class Mcp:
    def __init__(self, server, cwd):
        env = dict(os.environ, **{e["name"]: e["value"] for e in server.get("env", [])})
        self.proc = subprocess.Popen([server["command"], *server.get("args", [])], cwd=cwd, env=env, text=True,
                                     encoding="utf-8", stdin=subprocess.PIPE, stdout=subprocess.PIPE)
        self.id = 0
        self.call("initialize", {"protocolVersion": "2025-06-18", "capabilities": {},
                                 "clientInfo": {"name": "hermes-acp-standin", "version": "1.0"}})
        self.proc.stdin.write(json.dumps({"jsonrpc": "2.0", "method": "notifications/initialized"}) + "\n")
        self.tools = [t["name"] for t in self.call("tools/list", {})["tools"]]

    def call(self, method, params):
        self.id += 1
        self.proc.stdin.write(json.dumps({"jsonrpc": "2.0", "id": self.id, "method": method, "params": params}) + "\n")
        self.proc.stdin.flush()
        while line := self.proc.stdout.readline():
            reply = json.loads(line)
            if reply.get("id") == self.id:
                if "error" in reply:
                    raise RuntimeError(reply["error"]["message"])
                return reply["result"]
        raise RuntimeError("MCP server closed")

    def tool(self, name, **arguments):
        return self.call("tools/call", {"name": name, "arguments": arguments})["content"][0]["text"]


def turn(session, text):
    """One prompt turn: list and read through the MCP tools, write when the human instruction asks for it."""
    instruction = text.rsplit("User request:\n", 1)[-1]
    mcp, out = session["mcp"], []
    denied = ask_client("session/request_permission", {
        "sessionId": session["id"], "toolCall": {"toolCallId": "daltalor-tools", "title": "Use DaltaLor project tools"},
        "options": [{"optionId": "allow", "name": "Allow", "kind": "allow_once"},
                    {"optionId": "reject", "name": "Reject", "kind": "reject_once"}]})
    out.append("Permission request answered with " + json.dumps(denied.get("error") or denied.get("result")) + ".")
    listing = mcp.tool("daltalor_list", relativeDirectory=".")
    files = [m.group(1) for m in re.finditer(r"^(\S.*?) \(\d+ bytes\)$", listing, re.M)]
    out.append(f"Listed {len(files)} files in the project ({session['model']}).")
    pick = next((f for f in files if f.endswith("AGENTS.md")), next((f for f in files if f.endswith((".md", ".json", ".txt"))), None))
    if pick:
        read = json.loads(mcp.tool("daltalor_read_text", relativePath=pick))
        body = read["content"].strip().splitlines()
        out.append(f"Read {read['relativePath']} (sha256 {read['sha256']}, {len(body)} lines). It says:")
        out += ["> " + line for line in body[:20]]
    asks = [line.strip() for line in instruction.splitlines() if any(v in line.lower() for v in VERBS)]
    if asks:
        excerpt = asks[0][:500]
        target = (re.findall(r"[\w./-]+\.(?:md|txt|json)\b", excerpt) or ["agent/hermes-notes.md"])[0]
        arguments = {"relativePath": target, "authorizationExcerpt": excerpt,
                     "content": "# Notes\n\n" + "\n".join(out[1:]) + "\n"}
        if target in files:
            arguments["expectedSha256"] = json.loads(mcp.tool("daltalor_read_text", relativePath=target))["sha256"]
        try:
            written = json.loads(mcp.tool("daltalor_write_text", **arguments))
            out.append(f"Wrote {written['relativePath']} (sha256 {written['sha256']}) on the authority of: \"{excerpt}\".")
        except RuntimeError as error:
            out.append(f"The bridge refused the write of {target}: {error}")
    for line in out:
        send({"jsonrpc": "2.0", "method": "session/update", "params": {"sessionId": session["id"], "update": {
            "sessionUpdate": "agent_message_chunk", "content": {"type": "text", "text": line + "\n"}}}})


def handle(method, params):
    if method == "initialize":
        return {"protocolVersion": 1, "agentCapabilities": {"loadSession": False, "mcpCapabilities": {"http": False, "sse": False}},
                "agentInfo": {"name": "hermes-acp-standin", "version": "1.0"}, "authMethods": []}
    if method == "session/new":
        servers = params.get("mcpServers", [])
        if len(servers) != 1:
            raise ValueError("the restricted profile takes exactly one MCP server")
        sid = str(uuid.uuid4())
        sessions[sid] = {"id": sid, "mcp": Mcp(servers[0], params["cwd"]), "model": ""}
        return {"sessionId": sid}
    if method not in ("session/set_model", "session/prompt"):
        raise LookupError(method)
    session = sessions.get(params.get("sessionId"))
    if session is None:
        raise ValueError("unknown session")
    if method == "session/set_model":
        session["model"] = params["modelId"]
        return {}
    if method == "session/prompt":
        turn(session, "".join(b.get("text", "") for b in params["prompt"] if b.get("type") == "text"))
        return {"stopReason": "end_turn"}


if os.environ.get("DALTALOR_RESTRICTED_ACP") != "1":
    sys.exit("hermes-acp stand-in: DALTALOR_RESTRICTED_ACP=1 is required")
for message in incoming:
    if "id" not in message or "method" not in message:
        continue  # notifications (notifications/initialized, session/cancel) and stray replies
    try:
        send({"jsonrpc": "2.0", "id": message["id"], "result": handle(message["method"], message.get("params") or {})})
    except LookupError as error:
        send({"jsonrpc": "2.0", "id": message["id"], "error": {"code": -32601, "message": f"Method not found: {error}"}})
    except Exception as error:
        send({"jsonrpc": "2.0", "id": message["id"], "error": {"code": -32603, "message": str(error)}})
for session in sessions.values():
    session["mcp"].proc.kill()
