"""TorvoTia Legasy API v1: a Python example for the local read service.

Usage: python3 legacy_api_v1.py <db> <class-id> [base-url]
The caller must be signed in; pass the Host's session cookie in LEGACY_API_COOKIE.
It prints the capabilities, the class model and every query page (following nextCursor).
"""
import json
import os
import sys
import urllib.error
import urllib.request


def call(base, path, body=None):
    request = urllib.request.Request(base + path, method="POST" if body is not None else "GET")
    if body is not None:
        request.add_header("Content-Type", "application/json")
        request.data = json.dumps(body).encode()
    if os.environ.get("LEGACY_API_COOKIE"):
        request.add_header("Cookie", os.environ["LEGACY_API_COOKIE"])
    try:
        with urllib.request.urlopen(request) as response:
            return json.load(response)
    except urllib.error.HTTPError as error:
        problem = json.load(error)
        raise SystemExit(f"{error.code} {problem.get('code')} retryable={problem.get('retryable')}")


def main():
    db, class_id = sys.argv[1], int(sys.argv[2])
    base = sys.argv[3] if len(sys.argv) > 3 else "http://localhost:5087"
    print(json.dumps(call(base, f"/v1/databases/{db}/capabilities"), indent=1))
    print(json.dumps(call(base, f"/v1/model/databases/{db}/classes/{class_id}"), indent=1))
    request = {"pageSize": 100}
    while True:
        page = call(base, f"/v1/databases/{db}/classes/{class_id}/query", request)
        for row in page["rows"]:
            print(json.dumps(row["values"]))
        if not page.get("nextCursor"):
            break
        request = {"pageSize": 100, "cursor": page["nextCursor"], "snapshotRevision": page["snapshotRevision"]}


if __name__ == "__main__":
    main()
