"""Shared logic of the claude and codex stand-ins: the merge proposal and plugin marketplaces.

The proposal is computed for real: every text path is a three-way merge of the user's current
copy and upstream on the baseline (git merge-file; no baseline is an empty base).
"""
import json, os, subprocess, sys, tempfile

def fail(message, code=1):
    print(message, file=sys.stderr)
    sys.exit(code)

def read_prompt():
    text = sys.stdin.read()
    start = text.find("{")
    if start < 0:
        fail("No review input found on stdin.")
    return json.JSONDecoder().raw_decode(text[start:])[0]

def merge3(current, base, upstream):
    """Returns (merged text, conflicted)."""
    with tempfile.TemporaryDirectory() as folder:
        names = []
        for label, text in (("current", current), ("base", base), ("upstream", upstream)):
            path = os.path.join(folder, label)
            with open(path, "w", encoding="utf-8", newline="") as f:
                f.write(text)
            names.append(path)
        run = subprocess.run(["git", "merge-file", "-p", "-L", "current", "-L", "baseline", "-L", "upstream", *names],
                             capture_output=True, text=True, encoding="utf-8")
        if run.returncode < 0 or run.returncode > 127:
            fail("git merge-file failed: " + run.stderr)
        return run.stdout, run.returncode > 0

def propose(review):
    baseline = review.get("baseline") or {}
    current, upstream = review.get("current") or {}, review.get("upstream") or {}
    files, unresolved, kept, deleted = [], [], 0, 0
    for path in sorted(set(current) | set(upstream)):
        mine, theirs, base = current.get(path), upstream.get(path), baseline.get(path)
        if mine is not None and theirs is not None:
            merged, conflicted = merge3(mine, base or "", theirs)
            if conflicted:
                unresolved.append(f"{path}: your edits and upstream changed the same lines.")
            elif merged != theirs:
                files.append({"path": path, "content": merged, "delete": False}); kept += 1
        elif mine is not None:
            # Upstream lacks the path: a user addition is kept; an upstream deletion of a path the user changed conflicts.
            if base is None:
                files.append({"path": path, "content": mine, "delete": False}); kept += 1
            elif mine != base:
                unresolved.append(f"{path}: upstream deleted a file you changed.")
        elif base is not None:
            # The user deleted the path: kept deleted while upstream left it alone.
            if theirs == base:
                files.append({"path": path, "content": "", "delete": True}); deleted += 1
            else:
                unresolved.append(f"{path}: you deleted a file that upstream changed.")
    # The program writes each message's members as Role and Text.
    messages = [{k.lower(): v for k, v in m.items()} for m in review.get("conversation") or []]
    asks = [m.get("text", "") for m in messages if m.get("role") == "user"]
    guidance = "\n".join(part for part in [review.get("guidance") or "", asks[-1] if asks else ""] if part.strip())
    summary = f"Merged {len(set(current) | set(upstream))} file(s): {kept} keep your edits, {deleted} stay deleted, {len(unresolved)} unresolved."
    return {"summary": summary, "guidance": guidance, "files": files, "unresolved": unresolved}

def load_json(path, default):
    try:
        with open(path) as f:
            return json.load(f)
    except FileNotFoundError:
        return default

def save_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as f:
        json.dump(value, f, indent=2)

def fetch_marketplace(source, into):
    """A marketplace is a folder, or a GitHub repository (owner/repo or its URL) cloned into `into`."""
    if os.path.isdir(source):
        return os.path.abspath(source)
    url = source if source.startswith("https://") else "https://github.com/" + source
    if os.path.isdir(os.path.join(into, ".git")):
        run = subprocess.run(["git", "-C", into, "pull", "-q"], capture_output=True, text=True)
    else:
        run = subprocess.run(["git", "clone", "-q", url, into], capture_output=True, text=True)
    if run.returncode != 0:
        fail(f"Marketplace {source} could not be fetched: {run.stderr.strip()}")
    return into

def read_marketplace(folder, manifest):
    data = load_json(os.path.join(folder, manifest), None)
    if not isinstance(data, dict) or "name" not in data:
        fail(f"No marketplace found at {folder} ({manifest} is missing).")
    return data["name"], {p["name"]: p.get("version", "0.0.0") for p in data.get("plugins", [])}
