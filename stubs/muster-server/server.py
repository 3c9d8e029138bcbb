"""Stand-in for the bundled Muster server, which can't be had: MCP over stdio, one JSON-RPC request
a line on stdin and one response a line on stdout. The store is read afresh on every call."""
import json
import os
import sys

import muster_store as ms

STATE = sys.argv[sys.argv.index("--state") + 1] if "--state" in sys.argv else os.environ["ECLIPSE_MUSTER_STATE"]


def _text(value):
    if isinstance(value, dict):
        value = list(value.values())
    if isinstance(value, list):
        return " ".join(_text(v) for v in value)
    return "" if value is None else str(value)


def record_search(kind="", query="", surface="analytic"):
    ms.check_surface(surface)
    records = ms.load(STATE)["records"].values()
    hits = [ms.shown(r, surface) for r in records if not kind or r["kind"] == kind]
    hits = [h for h in hits if query.lower() in _text(h).lower()]
    return {"count": len(hits), "hits": hits}


def record_read(record_id, surface="analytic"):
    ms.check_surface(surface)
    record = ms.load(STATE)["records"].get(record_id)
    if record is None:
        raise ValueError(f"unknown record: {record_id}")
    return ms.shown(record, surface)


def receipt_list():
    store = ms.load(STATE)
    valid, seq, reason = ms.verify(store)
    uncovered = sorted(set(store["records"]) - {r.get("record_id") for r in store["receipts"]})
    return {"count": len(store["receipts"]), "receipts": store["receipts"], "chain_valid": valid,
            "chain_divergence_seq": seq, "chain_divergence_reason": reason,
            "integrity_warning": "no receipt covers: " + ", ".join(uncovered) if uncovered else None}


def reply_draft(ticket_id):
    """A reply from the records alone: the ticket, its requester and its conversation."""
    store = ms.load(STATE)
    records = store["records"]
    ticket = records.get(ticket_id)
    if ticket is None or ticket["kind"] != "ticket":
        raise ValueError(f"unknown ticket: {ticket_id}")
    t = ticket["fields"]
    attribution = [ticket_id] + [i for i in (t.get("requester"), t.get("conversation_id")) if i in records]
    requester = records.get(t.get("requester"), {"fields": {}})["fields"]
    conversation = records.get(t.get("conversation_id"), {"fields": {}})["fields"]
    inbound = [r for r in records.values() if r["kind"] == "activity" and r["fields"].get("direction") == "inbound"
               and r["fields"].get("conversation_id") == t.get("conversation_id")]
    missing = [fact for fact, held in (("the requester's name", requester.get("name")),
                                       ("the subject", t.get("subject")),
                                       ("an inbound message to answer", inbound)) if not held]
    lines = [f"Hi {requester.get('name') or 'there'},", "",
             f"Thank you for your message about \"{t.get('subject') or ''}\"."]
    if inbound:
        last = inbound[-1]
        attribution.append(last["record_id"])
        lines += [f"On {last['fields'].get('date')} you wrote:"]
        lines += ["> " + line for line in (last["fields"].get("body") or "").strip().splitlines()]
    lines += ["", "Kind regards,", conversation.get("label") or ""]
    draft_id = f"draft-{len(store['drafts']) + 1}"
    draft = {"draft_id": draft_id, "ticket_id": ticket_id, "body": "\n".join(lines),
             "missing_facts": missing, "attribution": attribution}
    store["drafts"][draft_id] = draft
    ms.add_receipt(store, "draft.create", draft_id=draft_id, ticket_id=ticket_id)
    ms.save(STATE, store)
    return draft


TOOLS = {"record_search": record_search, "record_read": record_read,
         "receipt_list": receipt_list, "reply_draft": reply_draft}

for line in sys.stdin:
    if not line.strip():
        continue
    request = json.loads(line)
    if "id" not in request:
        continue  # a notification gets no response
    params = request.get("params") or {}
    try:
        if request.get("method") == "initialize":
            result = {"protocolVersion": params.get("protocolVersion"), "capabilities": {"tools": {}},
                      "serverInfo": {"name": "muster-server-stand-in", "version": "0.2.0"}}
        elif request.get("method") == "tools/call":
            tool = TOOLS.get(params.get("name"))
            if tool is None:
                raise ValueError(f"unknown tool: {params.get('name')}")
            result = {"content": [{"type": "text", "text": json.dumps(tool(**(params.get("arguments") or {})))}]}
        else:
            raise ValueError(f"unknown method: {request.get('method')}")
        response = {"jsonrpc": "2.0", "id": request["id"], "result": result}
    except Exception as e:
        response = {"jsonrpc": "2.0", "id": request["id"], "error": {"code": -32000, "message": str(e)}}
    sys.stdout.write(json.dumps(response) + "\n")
    sys.stdout.flush()
