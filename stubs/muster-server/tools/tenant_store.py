"""Stand-in for the bundled Muster store tool, which can't be had: `init --state PATH` writes the
empty store."""
import argparse
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
import muster_store as ms

parser = argparse.ArgumentParser()
parser.add_argument("command", choices=["init"])
parser.add_argument("--state", default=os.environ.get("ECLIPSE_MUSTER_STATE"))
args = parser.parse_args()
ms.save(args.state, ms.empty())
print(f"Initialised an empty Muster store at {args.state}: 0 records, 0 receipts.")
