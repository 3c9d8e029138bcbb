"""Stand-in for the bundled Muster server's store, which can't be had: one JSON file holding the
records, the drafts, the hash-chained receipts, the Message-IDs already imported and the
quarantined conversations. Shared by server.py and the scripts in tools/."""
import hashlib
import json
import os
import re

KINDS = ("person", "company", "deal", "ticket", "conversation", "activity")
SURFACES = ("analytic", "owner")
# Fields of the government-ID class are null on every surface.
GOVERNMENT_ID_FIELDS = {"government_id", "national_id", "passport_number", "ssn", "tax_id"}
EMAIL = re.compile(r"([A-Za-z0-9._%+-])[A-Za-z0-9._%+-]*@([A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+)")


def empty():
    return {"records": {}, "drafts": {}, "receipts": [], "message_ids": {}, "quarantine": []}


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(path, store):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(store, f, indent=1)
    os.replace(path + ".tmp", path)


def _digest(receipt):
    content = {k: v for k, v in receipt.items() if k != "hash"}
    return hashlib.sha256(json.dumps(content, sort_keys=True).encode("utf-8")).hexdigest()


def add_receipt(store, type_, **subject):
    """Appends a receipt whose hash covers its own content and the previous receipt's hash."""
    chain = store["receipts"]
    receipt = {"seq": len(chain) + 1, "type": type_, **subject, "prev": chain[-1]["hash"] if chain else None}
    receipt["hash"] = _digest(receipt)
    chain.append(receipt)


def verify(store):
    """(valid, seq, reason): seq and reason are those of the first receipt that fails."""
    prev = None
    for i, r in enumerate(store["receipts"], 1):
        if r.get("seq") != i:
            return False, r.get("seq"), f"expected seq {i}"
        if r.get("prev") != prev:
            return False, i, "prev does not match the previous receipt's hash"
        if r.get("hash") != _digest(r):
            return False, i, "hash does not match the receipt's content"
        prev = r["hash"]
    return True, None, None


def add_record(store, kind, fields):
    n = sum(1 for r in store["records"].values() if r["kind"] == kind) + 1
    record_id = f"{kind}-{n}"
    store["records"][record_id] = {"record_id": record_id, "kind": kind, "fields": fields}
    add_receipt(store, "record.create", record_id=record_id, kind=kind)
    return record_id


def check_surface(surface):
    if surface not in SURFACES:
        raise ValueError(f"unknown surface: {surface}")


def _mask(value):
    if isinstance(value, str):
        return EMAIL.sub(r"\1***@\2", value)
    if isinstance(value, list):
        return [_mask(v) for v in value]
    if isinstance(value, dict):
        return {k: _mask(v) for k, v in value.items()}
    return value


def shown(record, surface):
    """The record as the surface shows it: analytic masks email addresses, owner shows them."""
    fields = {k: None if k in GOVERNMENT_ID_FIELDS else _mask(v) if surface == "analytic" and "message_id" not in k else v
              for k, v in record["fields"].items()}
    return {"record_id": record["record_id"], "kind": record["kind"], "fields": fields}
