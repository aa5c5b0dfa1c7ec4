"""Hands exported tracks to VirtualDJ: its tempo and first beat go into VirtualDJ's database.xml.

The database is HOME/Documents/VirtualDJ/database.xml, where HOME is DISCO_PREP_VDJ_HOME, else the user's
profile; nothing is written where it does not exist. While VirtualDJ runs (DISCO_PREP_VDJ_RUNNING=1, else its
process is looked for) it would overwrite the file, so entries wait in SUPPORT/virtualdj-pending.json
(DISCO_PREP_SUPPORT) until `dj_metadata.py flush-virtualdj`, which prints {"added": n}.
"""
import json
import os
import subprocess
import sys
import xml.etree.ElementTree as ET


def database_path():
    home = os.environ.get("DISCO_PREP_VDJ_HOME") or os.environ.get("USERPROFILE") or os.path.expanduser("~")
    return os.path.join(home, "Documents", "VirtualDJ", "database.xml")


def pending_path():
    return os.path.join(os.environ.get("DISCO_PREP_SUPPORT", "."), "virtualdj-pending.json")


def virtualdj_running():
    told = os.environ.get("DISCO_PREP_VDJ_RUNNING")
    if told in ("0", "1"):
        return told == "1"
    try:
        listed = subprocess.run(["tasklist", "/NH"], capture_output=True, text=True).stdout.lower()
    except OSError:
        return False
    return "virtualdj" in listed


def entry(path, size, bpm, first_beat, length, title=None, artist=None):
    """What one exported track tells VirtualDJ."""
    return {"path": os.path.abspath(path), "size": size, "bpm": bpm, "firstBeat": first_beat, "length": length,
            "title": title, "artist": artist}


def add_to_database(entries):
    """Writes the entries into database.xml (replacing older ones for the same file); returns how many."""
    database = database_path()
    tree = ET.parse(database)
    root = tree.getroot()
    for e in entries:
        for old in [s for s in root.findall("Song") if s.get("FilePath") == e["path"]]:
            root.remove(old)
        song = ET.SubElement(root, "Song", FilePath=e["path"], FileSize=str(e["size"]))
        tags = {k: v for k, v in (("Author", e.get("artist")), ("Title", e.get("title"))) if v}
        ET.SubElement(song, "Tags", **tags)
        if e.get("length"):
            ET.SubElement(song, "Infos", SongLength=f"{e['length']:.6f}")
        # VirtualDJ keeps the tempo as seconds per beat.
        ET.SubElement(song, "Scan", Version="801", Bpm=f"{60.0 / e['bpm']:.6f}", Flag="32768")
        ET.SubElement(song, "Poi", Pos=f"{e.get('firstBeat') or 0:.6f}", Type="beatgrid")
    temp = database + ".partial"
    tree.write(temp, encoding="UTF-8", xml_declaration=True)
    os.replace(temp, database)
    return len(entries)


def hand_off(e):
    """Into the database now, or into the pending file while VirtualDJ runs; says which."""
    if not os.path.exists(database_path()):
        return {"software": "VirtualDJ", "status": "noDatabase"}
    if virtualdj_running():
        waiting = read_pending()
        waiting.append(e)
        with open(pending_path(), "w") as f:
            json.dump(waiting, f)
        return {"software": "VirtualDJ", "status": "pending"}
    add_to_database([e])
    return {"software": "VirtualDJ", "status": "added"}


def read_pending():
    try:
        with open(pending_path()) as f:
            return json.load(f)
    except (OSError, ValueError):
        return []


def flush():
    waiting = read_pending()
    added = 0
    if waiting and os.path.exists(database_path()) and not virtualdj_running():
        added = add_to_database(waiting)
        os.remove(pending_path())
    print(json.dumps({"added": added}), flush=True)


if __name__ == "__main__":
    if sys.argv[1:] != ["flush-virtualdj"]:
        sys.exit("usage: dj_metadata.py flush-virtualdj")
    flush()
