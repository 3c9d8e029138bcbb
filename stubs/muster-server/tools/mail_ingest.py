"""Stand-in for the bundled Muster mail import tool, which can't be had: `import` reads a folder of
.eml files or .jsonl exports (one message a line: message_id, from, to, cc, subject, date, body,
in_reply_to, references), dedupes by Message-ID, groups conversations by References/In-Reply-To,
quarantines each conversation that holds government-ID, date-of-birth or home-address material,
and creates receipted person, company, conversation, activity and ticket records."""
import argparse
import email
import email.policy
import email.utils
import glob
import hashlib
import json
import os
import re
import sys

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
import muster_store as ms

SCREENS = {
    "government_id": re.compile(r"\b\d{3}-\d{2}-\d{4}\b|passport (no|number)|social security|national id"
                                r"|driver'?s licen[cs]e", re.I),
    "date_of_birth": re.compile(r"date of birth|\bDOB\b|\bborn on\b", re.I),
    "home_address": re.compile(r"home address|\b\d{1,5} \w+(?: \w+)? (street|st|avenue|ave|road|rd|lane|ln|drive|dr)\b",
                               re.I),
}
FIELDS = ("message_id", "from", "to", "cc", "subject", "date", "body", "in_reply_to", "references")


def read_messages(source):
    messages = []
    for path in sorted(glob.glob(os.path.join(source, "*.eml"))):
        with open(path, "rb") as f:
            m = email.message_from_binary_file(f, policy=email.policy.default)
        body = m.get_body(("plain",))
        headers = {k: str(m[k.replace("_", "-")]) if m[k.replace("_", "-")] else None for k in FIELDS if k != "body"}
        messages.append({**headers, "body": body.get_content() if body else ""})
    for path in sorted(glob.glob(os.path.join(source, "*.jsonl"))):
        with open(path, encoding="utf-8") as f:
            messages += [json.loads(line) for line in f if line.strip()]
    return [{k: ", ".join(m[k]) if isinstance(m.get(k), list) else m.get(k) for k in FIELDS} for m in messages]


def ids(value):
    return [t.strip("<>") for t in re.split(r"[\s,]+", value or "") if t.strip("<>")]


def addresses(*values):
    return [(name, addr.lower()) for name, addr in email.utils.getaddresses([v for v in values if v]) if "@" in addr]


def when(m):
    try:
        return email.utils.parsedate_to_datetime(m["date"]).timestamp()
    except (TypeError, ValueError):
        return 0


parser = argparse.ArgumentParser()
parser.add_argument("command", choices=["import"])
parser.add_argument("--state", default=os.environ.get("ECLIPSE_MUSTER_STATE"))
parser.add_argument("--source", required=True)
parser.add_argument("--label", default="mailbox")
parser.add_argument("--owner-email", default="")
parser.add_argument("--export-out")
args = parser.parse_args()
if not os.path.isdir(args.source):
    sys.exit(f"mail_ingest: no such folder: {args.source}")
messages = sorted(read_messages(args.source), key=when)
if not messages:
    sys.exit(f"mail_ingest: no .eml or .jsonl messages in {args.source}")
owner = args.owner_email.strip().lower()
store = ms.load(args.state)
records, receipts_before = store["records"], len(store["receipts"])
conversation_of = dict(store["message_ids"])  # Message-ID -> conversation record id, or "quarantined"
seen, groups, duplicates, export = set(conversation_of), {}, 0, []
for m in messages:
    m["mid"] = (ids(m["message_id"]) or ["sha256:" + hashlib.sha256(json.dumps(m, sort_keys=True).encode()).hexdigest()])[0]
    if m["mid"] in seen:
        duplicates += 1
        export.append({**m, "outcome": "duplicate"})
        continue
    seen.add(m["mid"])
    refs = ids(m["references"]) + ids(m["in_reply_to"])
    key = next((conversation_of[r] for r in refs if r in conversation_of), refs[0] if refs else m["mid"])
    for r in refs + [m["mid"]]:
        conversation_of[r] = key
    groups.setdefault(key, []).append(m)

by_email = {r["fields"].get("email"): i for i, r in records.items() if r["kind"] == "person"}
by_domain = {r["fields"].get("domain"): i for i, r in records.items() if r["kind"] == "company"}
quarantined = []


def person(name, addr):
    if addr not in by_email:
        domain = addr.split("@")[1]
        if domain not in by_domain:
            by_domain[domain] = ms.add_record(store, "company", {"name": domain, "domain": domain})
        by_email[addr] = ms.add_record(store, "person", {"name": name, "email": addr, "company": by_domain[domain]})
    return by_email[addr]


for key, group in groups.items():
    text = "\n".join(f"{m['subject'] or ''}\n{m['body'] or ''}" for m in group)
    reasons = [reason for reason, screen in SCREENS.items() if screen.search(text)]
    if key == "quarantined":
        reasons.append("joins a quarantined conversation")
    if reasons:
        conversation = group[0]["mid"] if key == "quarantined" else key
        store["quarantine"].append({"conversation": conversation, "label": args.label,
                                    "message_ids": [m["mid"] for m in group], "reasons": reasons})
        quarantined.append(f"{conversation}: {', '.join(reasons)}")
        for m in group:
            store["message_ids"][m["mid"]] = "quarantined"
            export.append({**m, "outcome": "quarantined: " + ", ".join(reasons)})
        continue
    people = [person(n, a) for m in group for n, a in addresses(m["from"], m["to"], m["cc"]) if a != owner]
    opener = (addresses(group[0]["from"]) or [("", "")])[0][1]
    conversation_id = key
    if key not in records:
        conversation_id = ms.add_record(store, "conversation", {
            "subject": group[0]["subject"], "label": args.label, "root_message_id": key,
            "message_ids": [m["mid"] for m in group], "participants": sorted(set(people))})
        if opener and opener != owner:
            ms.add_record(store, "ticket", {"subject": group[0]["subject"], "conversation_id": conversation_id,
                                            "requester": by_email[opener], "opened": group[0]["date"], "status": "open"})
    for m in group:
        outbound = bool(owner) and [a for _, a in addresses(m["from"])] == [owner]
        activity_id = ms.add_record(store, "activity", {
            "conversation_id": conversation_id, "message_id": m["mid"], "direction": "outbound" if outbound else "inbound",
            **{k: m[k] for k in ("from", "to", "cc", "subject", "date", "body")}})
        store["message_ids"][m["mid"]] = conversation_id
        export.append({**m, "outcome": "imported as " + activity_id})

ms.save(args.state, store)
if args.export_out:
    with open(args.export_out, "w", encoding="utf-8") as f:
        json.dump(export, f, indent=1)
print(f"Imported {args.source} as '{args.label}': {len(messages)} message(s) read, {duplicates} duplicate(s), "
      f"{len(groups)} conversation(s), {len(quarantined)} quarantined.")
created = [r["kind"] for r in store["receipts"][receipts_before:]]
print("Created: " + ", ".join(f"{k} {created.count(k)}" for k in ms.KINDS if k != "deal"))
for q in quarantined:
    print("Quarantined " + q)
