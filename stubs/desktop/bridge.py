# PageBridge engine stand-in: a plain stand-in for the PageBridge engine (desktop/bridge.py of the product, not in
# this repository). Same UTF-8 JSON-lines protocol as the product: a request with requestId and protocolVersion is
# part of the persistent local session (one envelope line per request); any other request is a one-shot job (ready,
# stage/progress, one result or error, exit 0; a {"action":"cancel"} line ends it with an error). No translation
# model: a block's "translation" is its source text with the chosen glossaries' terms replaced by their targets,
# marked with the target language (e.g. "[zh] "). Data is JSON under the request's dataRoot. Python 3.11 + PyMuPDF.
import csv
import hashlib
import html
import http.client
import io
import json
import os
import re
import shutil
import sys
import tempfile
import threading
import time
import traceback
import urllib.error
import urllib.parse
import urllib.request
import uuid
from collections import Counter

import fitz

MAX_LINE = 1024 * 1024
TIMEOUT = 30
NET_ERRORS = (OSError, http.client.HTTPException, ValueError)
STOP = set("a an the of and or in on for to with by from at as is are was were be been this that these those it its we "
           "our they which into than then also not can may such using use based via over under between each all any "
           "more most other some what when where how do does did has have had will would should could about".split())


class EngineError(Exception):
    def __init__(self, message, code="engine_error"):
        super().__init__(message)
        self.code = code


class Cancelled(Exception):
    pass


class Job:
    """A job process emits events and watches for cancel; a local call does neither."""

    def __init__(self, emit=None):
        self.emit = emit
        self.cancelled = threading.Event()

    def stage(self, message):
        if self.emit:
            self.emit("stage", {"message": message})

    def progress(self, value, message, **extra):
        if self.emit:
            self.emit("progress", {"progress": round(min(max(value, 0.0), 1.0), 4), "message": message, **extra})

    def check(self):
        if self.cancelled.is_set():
            raise Cancelled()


def log(*parts):
    print(*parts, file=sys.stderr, flush=True)


# --- files and small helpers

def read_json(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def replace(temp, path):
    for attempt in range(40):  # Windows refuses to replace a file that another process is reading
        try:
            return os.replace(temp, path)
        except PermissionError:
            if attempt == 39:
                os.remove(temp)
                raise
            time.sleep(0.05)


def temp_beside(path, suffix=".tmp"):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    fd, temp = tempfile.mkstemp(dir=os.path.dirname(path), suffix=suffix)
    os.close(fd)
    return temp


def write_bytes(path, data):
    temp = temp_beside(path)
    with open(temp, "wb") as f:
        f.write(data)
    replace(temp, path)


def write_json(path, value):
    write_bytes(path, json.dumps(value, ensure_ascii=False).encode("utf-8"))


def save_pdf(pdf, path):
    temp = temp_beside(path, ".pdf")
    pdf.save(temp, garbage=1, deflate=True)
    replace(temp, path)


def remove(path):
    try:
        os.remove(path)
        return True
    except FileNotFoundError:
        return False


_hashes = {}


def file_sha256(path):
    st = os.stat(path)
    key = (path, st.st_mtime_ns, st.st_size)
    if key not in _hashes:
        digest = hashlib.sha256()
        with open(path, "rb") as f:
            for chunk in iter(lambda: f.read(1 << 20), b""):
                digest.update(chunk)
        _hashes[key] = digest.hexdigest()
    return _hashes[key]


def text(req, key):
    value = req.get(key)
    return value.strip() if isinstance(value, str) else ""


def integer(req, key, default=None):
    value = req.get(key, default)
    if isinstance(value, float) and value.is_integer():
        value = int(value)
    if isinstance(value, bool) or not isinstance(value, int):
        raise EngineError(f"参数 {key} 必须是整数。")
    return value


def strings(value):
    return [v for v in value if isinstance(v, str) and v] if isinstance(value, list) else []


def find(items, item_id, message, code="engine_error"):
    for item in items:
        if item["id"] == item_id:
            return item
    raise EngineError(message, code)


def destination(req, *suffixes):
    dest = os.path.abspath(text(req, "destination") or ".")
    if not dest.lower().endswith(suffixes):
        raise EngineError(f"保存文件的扩展名必须是 {' 或 '.join(suffixes)}。")
    if not os.path.isdir(os.path.dirname(dest)):
        raise EngineError("保存位置所在的文件夹不存在。")
    return dest


def fold(value):
    """Lower-case without changing the length, so match offsets stay valid."""
    return "".join(c.lower() if len(c.lower()) == 1 else c for c in value)


def rect_json(r):
    return {"x": round(r.x0, 2), "y": round(r.y0, 2), "width": round(r.width, 2), "height": round(r.height, 2)}


def web(url):
    return re.match(r"https?://", url, re.I)


# --- library

def load_library(root):
    return read_json(os.path.join(root, "library.json"), {"documents": [], "folders": []})


def save_library(root, lib):
    write_json(os.path.join(root, "library.json"), lib)


def get_doc(lib, doc_id):
    return find(lib["documents"], doc_id, "文档不存在或已被删除。", "invalid_document")


def doc_of(root, req):
    return get_doc(load_library(root), req.get("document_id"))


def change_doc(root, doc_id, **fields):
    lib = load_library(root)
    doc = get_doc(lib, doc_id)
    doc.update(fields)
    save_library(root, lib)
    return doc


def doc_file(root, doc_id, name):
    return os.path.join(root, "documents", doc_id, name)


def open_doc(root, req):
    rec = doc_of(root, req)
    try:
        return rec, fitz.open(rec["input_path"])
    except Exception as error:
        raise EngineError("无法读取该文档的 PDF 文件。", "invalid_document") from error


def page_of(pdf, index):
    if isinstance(index, bool) or not isinstance(index, int) or not 0 <= index < pdf.page_count:
        raise EngineError(f"页码超出范围：{index}")
    return pdf[index]


def reading_of(rec):
    return read_json(rec["reading_path"], None) if rec.get("reading_path") else None


def import_pdf(root, path, name=None):
    if not isinstance(path, str) or not os.path.isfile(path):
        raise EngineError("找不到要导入的文件。")
    try:
        with fitz.open(path) as pdf:
            usable, locked, count = pdf.is_pdf, pdf.needs_pass, pdf.page_count
    except Exception as error:
        raise EngineError("无法打开该文件，它不是有效的 PDF。") from error
    if not usable or locked or count < 1:
        raise EngineError("该 PDF 有密码保护，无法导入。" if locked else "该文件不是可用的 PDF。")
    digest = file_sha256(path)
    lib = load_library(root)
    for doc in lib["documents"]:
        if doc.get("sha256") == digest:  # the same file again: the existing document, back from the trash
            doc["trashed"] = False
            save_library(root, lib)
            return doc
    doc_id = str(uuid.uuid4())
    target = doc_file(root, doc_id, "original.pdf")
    temp = temp_beside(target)
    shutil.copyfile(path, temp)
    replace(temp, target)
    now = time.time()
    rec = {"id": doc_id, "name": name or os.path.basename(path), "input_path": target, "sha256": digest,
           "page_count": count, "current_page": 1, "status": "", "reading_path": "", "source_language": "en",
           "target_language": "zh", "reading_source_language": "", "reading_target_language": "",
           "reading_pages": [], "reading_translate_tables": True, "glossary_ids": [], "translation_service_id": "",
           "folder_id": "", "favorite": False, "trashed": False, "imported_at": now, "last_opened": now}
    lib["documents"].append(rec)
    save_library(root, lib)
    return rec


def set_folder(root, doc_id, folder_id):
    lib = load_library(root)
    doc = get_doc(lib, doc_id)
    doc["folder_id"] = find(lib["folders"], folder_id, "文件夹不存在。")["id"] if folder_id else ""
    save_library(root, lib)
    return doc


def a_rename_document(req, root, job):
    name = text(req, "value")
    if not name or any(c in name for c in '\\/:*?"<>|'):
        raise EngineError('名称不能为空，也不能包含 \\ / : * ? " < > | 这些字符。')
    return change_doc(root, req.get("document_id"), name=name if name.lower().endswith(".pdf") else name + ".pdf")


def folder_name(req):
    name = text(req, "name")
    if not 1 <= len(name) <= 100:
        raise EngineError("文件夹名称不能为空，也不能超过 100 个字符。")
    return name


def a_create_folder(req, root, job):
    lib = load_library(root)
    lib["folders"].append(folder := {"id": str(uuid.uuid4()), "name": folder_name(req)})
    save_library(root, lib)
    return folder


def a_rename_folder(req, root, job):
    lib = load_library(root)
    folder = find(lib["folders"], req.get("folder_id"), "文件夹不存在。")
    folder["name"] = folder_name(req)
    save_library(root, lib)
    return folder


def a_delete_folder(req, root, job):
    lib = load_library(root)
    lib["folders"].remove(folder := find(lib["folders"], req.get("folder_id"), "文件夹不存在。"))
    for doc in lib["documents"]:
        if doc["folder_id"] == folder["id"]:
            doc["folder_id"] = ""
    save_library(root, lib)
    return {"deleted": folder["id"]}


def a_recover(req, root, job):
    lib = load_library(root)
    stale = [doc for doc in lib["documents"] if doc["status"] == "running"]
    for doc in stale:
        doc["status"] = "partial" if doc["reading_path"] and os.path.isfile(doc["reading_path"]) else "failed"
    save_library(root, lib)
    return {"recovered": len(stale)}


def a_reading(req, root, job):
    lib = load_library(root)
    doc = get_doc(lib, req.get("document_id"))
    doc.update(current_page=min(max(integer(req, "page"), 1), doc["page_count"]), last_opened=time.time())
    save_library(root, lib)
    return {"last_opened": doc["last_opened"], "current_page": doc["current_page"]}


# --- pages, text, search
# PyMuPDF gives text, links and annotations in unrotated page space; the client works in the displayed page
# (page.rect), so coordinates go through page.rotation_matrix on the way out and derotation_matrix on the way in.

def a_page_info(req, root, job):
    rec, pdf = open_doc(root, req)
    with pdf:
        return {"pages": [{"width": round(p.rect.width, 2), "height": round(p.rect.height, 2), "rotation": p.rotation}
                          for p in pdf]}


def a_render(req, root, job):
    rec, pdf = open_doc(root, req)
    with pdf:
        page = page_of(pdf, req.get("page"))
        width = min(max(integer(req, "width"), 16), 4096)
        path = os.path.join(root, "renders", rec["id"], f"{page.number}-{width}.png")
        if not os.path.isfile(path):
            zoom = width / page.rect.width
            temp = temp_beside(path, ".png")
            page.get_pixmap(matrix=fitz.Matrix(zoom, zoom)).save(temp)
            replace(temp, path)
    return {"path": path}


def a_page_text(req, root, job):
    rec, pdf = open_doc(root, req)
    with pdf:
        page = page_of(pdf, req.get("page"))
        view, lines, tokens, links = page.rotation_matrix, {}, [], []
        for x0, y0, x1, y1, word, block, line, _ in page.get_text("words"):
            if (block, line) in lines:  # the space between two words of a line, over the gap between them
                tokens.append({"text": " ", "rect": rect_json(fitz.Rect(end, y0, x0, y1) * view), "line": lines[block, line]})
            tokens.append({"text": word, "rect": rect_json(fitz.Rect(x0, y0, x1, y1) * view),
                           "line": lines.setdefault((block, line), len(lines))})
            end = x1
        for link in page.get_links():
            rect = rect_json(link["from"] * view)
            if link["kind"] in (fitz.LINK_GOTO, fitz.LINK_NAMED) and link.get("page", -1) >= 0:
                links.append({"kind": "page", "page": link["page"], "url": "", "rect": rect, "anchor": {"page": link["page"]}})
            elif link["kind"] == fitz.LINK_URI and link.get("uri"):
                links.append({"kind": "uri", "url": link["uri"], "rect": rect, "anchor": {"url": link["uri"]}})
    return {"source_sha256": file_sha256(rec["input_path"]), "links": links, "tokens": tokens}


def a_document_navigation(req, root, job):
    rec, pdf = open_doc(root, req)
    with pdf:
        toc = pdf.get_toc(simple=True)
    return {"entries": [{"page": page - 1, "depth": max(level - 1, 0), "title": title}
                        for level, title, page, *_ in toc if page >= 1]}


def find_on_page(page, query):
    """Hits of a folded, space-normalised query; one rect per text line that a hit touches."""
    chars, boxes, owners, line_text = [], [], [], []
    for block in page.get_text("rawdict")["blocks"]:
        for line in block.get("lines", ()):
            parts = [ch for span in line["spans"] for ch in span["chars"]]
            for ch in parts + [{"c": " "}]:
                blank = ch["c"].isspace()
                if not (blank and (not chars or chars[-1] == " ")):
                    chars.append(" " if blank else ch["c"])
                    boxes.append(None if blank else fitz.Rect(ch["bbox"]) * page.rotation_matrix)
                    owners.append(len(line_text))
            line_text.append("".join(ch["c"] for ch in parts).strip())
    haystack, hits = fold("".join(chars)), []
    at = haystack.find(query)
    while at >= 0:
        rects = {}
        for k in range(at, at + len(query)):
            if boxes[k] is not None:
                rects[owners[k]] = rects[owners[k]] | boxes[k] if owners[k] in rects else boxes[k]
        hits.append({"page": page.number, "rects": [rect_json(r) for r in rects.values()],
                     "text": "\n".join(line_text[lid] for lid in list(rects)[:3])})
        at = haystack.find(query, at + len(query))
    return hits


def a_search_document(req, root, job):
    query = fold(" ".join(text(req, "query").split()))[:200]
    if not query:
        raise EngineError("请输入要查找的文字。")
    rec, pdf = open_doc(root, req)
    hits, truncated = [], False
    with pdf:
        index = min(max(integer(req, "start_page", 0), 0), pdf.page_count)
        end = min(pdf.page_count, index + 20)
        while index < end and len(hits) < 400:  # ~400 hits keep the reply well under the 1 MiB line limit
            job.check()
            found = find_on_page(pdf[index], query)
            truncated = truncated or len(found) > 400
            hits += found[:400]
            index += 1
        next_page = index if index < pdf.page_count else None
    return {"source_sha256": file_sha256(rec["input_path"]), "hits": hits, "truncated": truncated, "next_page": next_page}


def a_library_search(req, root, job):
    """Original text and readings' translated text; one hit per page."""
    query = " ".join(text(req, "query").split())
    if len(query) < 2:
        raise EngineError("请输入至少 2 个字符。")
    hits, limited = [], False
    for rec in load_library(root)["documents"]:
        if rec["trashed"]:
            continue
        try:
            with fitz.open(rec["input_path"]) as pdf:
                pages = [(p.number, False, p.get_text("text")) for p in pdf]
        except Exception:
            continue  # a missing or damaged file is simply not searched
        for key, page in (reading_of(rec) or {}).get("pages", {}).items():
            pages.append((int(key), True, " ".join(b["translatedText"] for b in page["blocks"])))
        for index, in_translation, body in pages:
            body = " ".join(body.split())
            at = fold(body).find(fold(query))
            if at < 0:
                continue
            if limited := len(hits) >= 200:
                break
            start = max(0, at - 40)
            prefix = "…" if start else ""
            hits.append({"document_id": rec["id"], "document_name": rec["name"], "page": index + 1,
                         "in_translation": in_translation, "snippet": prefix + body[start:at + len(query) + 80],
                         "match_start": at - start + len(prefix), "match_length": len(query)})
        if limited:
            break
    return {"query": query, "results": hits, "hits": hits, "limited": limited}


# --- annotations

def annotations_of(root, req, check=True):
    rec = doc_of(root, req)
    digest = file_sha256(rec["input_path"])
    if check and req.get("source_sha256") != digest:
        raise EngineError("文档内容已变化，请重新打开文档后再试。", "document_changed")
    return rec, digest, read_json(doc_file(root, rec["id"], "annotations.json"), [])


def save_annotations(root, rec, digest, items):
    write_json(doc_file(root, rec["id"], "annotations.json"), items)
    return {"source_sha256": digest, "annotations": items}


def clean_annotation(raw, page_count, old=None):
    try:
        page = int(raw["page"])
        regions = [{"page": int(r["page"]), "rect": {k: float(r["rect"][k]) for k in ("x", "y", "width", "height")}}
                   for r in raw.get("regions") or []]
    except (AttributeError, KeyError, TypeError, ValueError):
        raise EngineError("批注内容无效。") from None
    if raw.get("kind") not in ("highlight", "underline", "note", "bookmark") or \
            not all(0 <= p < page_count for p in [page] + [r["page"] for r in regions]):
        raise EngineError("批注的类型或页码无效。")
    now = time.time()
    return {"id": old["id"] if old else str(raw.get("id") or uuid.uuid4()), "kind": raw["kind"], "page": page,
            "regions": regions, "selected_text": str(raw.get("selected_text") or ""), "note": str(raw.get("note") or ""),
            "tags": strings(raw.get("tags")), "created_at": old["created_at"] if old else now, "updated_at": now}


def a_annotations(req, root, job):
    rec, digest, items = annotations_of(root, req, check=False)
    return {"source_sha256": digest, "annotations": items}


def a_save_annotation(req, root, job):
    """Appends; an annotation that brings its id (undo of a delete) keeps it."""
    rec, digest, items = annotations_of(root, req)
    annotation = clean_annotation(req.get("annotation"), rec["page_count"])
    return save_annotations(root, rec, digest, [a for a in items if a["id"] != annotation["id"]] + [annotation])


def a_update_annotation(req, root, job):
    rec, digest, items = annotations_of(root, req)
    raw = req.get("annotation") if isinstance(req.get("annotation"), dict) else {}
    old = find(items, raw.get("id"), "批注不存在或已被删除。")
    items[items.index(old)] = clean_annotation({**old, **raw}, rec["page_count"], old)
    return save_annotations(root, rec, digest, items)


def a_delete_annotation(req, root, job):
    rec, digest, items = annotations_of(root, req)
    items.remove(find(items, req.get("annotation_id"), "批注不存在或已被删除。"))
    return save_annotations(root, rec, digest, items)


def a_export_annotations(req, root, job):
    """Highlights, underlines and notes as PDF annotations (bookmarks only go to the notes)."""
    rec, digest, items = annotations_of(root, req)
    dest = destination(req, ".pdf")
    with fitz.open(rec["input_path"]) as pdf:
        for item in items:
            if item["kind"] == "bookmark":
                continue
            by_page = {}
            for region in item["regions"]:
                x, y, w, h = (region["rect"][k] for k in ("x", "y", "width", "height"))
                by_page.setdefault(region["page"], []).append(fitz.Rect(x, y, x + w, y + h))
            for number, rects in (by_page or {item["page"]: [fitz.Rect(18, 18, 38, 38)]}).items():
                page = pdf[number]
                rects = [r * page.derotation_matrix for r in rects]
                if item["kind"] == "highlight":
                    annot = page.add_highlight_annot(rects)
                elif item["kind"] == "underline":
                    annot = page.add_underline_annot(rects)
                else:
                    annot = page.add_text_annot(rects[0].tl, item["note"] or item["selected_text"])
                if item["note"]:
                    annot.set_info(content=item["note"])
                    annot.update()
        save_pdf(pdf, dest)
    return {"path": dest}


def a_export_notes(req, root, job):
    rec, digest, items = annotations_of(root, req)
    dest = destination(req, ".md")
    labels = {"highlight": "高亮", "underline": "下划线", "note": "笔记", "bookmark": "书签"}
    out = [f"# {os.path.splitext(rec['name'])[0]} 的批注", ""]
    for item in sorted(items, key=lambda a: (a["page"], a["created_at"])):
        out += [f"## 第 {item['page'] + 1} 页 · {labels[item['kind']]}", ""]
        out += ["> " + line for line in item["selected_text"].splitlines()] + [""] if item["selected_text"] else []
        out += [item["note"], ""] if item["note"] else []
        out += ["标签：" + "、".join(item["tags"]), ""] if item["tags"] else []
    write_bytes(dest, "\n".join(out if items else out + ["（暂无批注）"]).encode("utf-8"))
    return {"path": dest}


# --- translation service profiles

def load_profiles(root):
    return read_json(os.path.join(root, "profiles.json"), {"active_id": "", "profiles": []})


def save_profiles(root, data):
    """The API keys stay in the file and are never answered."""
    write_json(os.path.join(root, "profiles.json"), data)
    return a_profiles(None, root, None)


def a_profiles(req, root, job):
    data = load_profiles(root)
    return {"active_id": data["active_id"],
            "profiles": [{"id": p["id"], "translation_service_id": p["id"], "name": p["name"], "model": p["model"],
                          "base_url": p["base_url"], "has_key": bool(p["api_key"])} for p in data["profiles"]]}


def a_profile_save(req, root, job):
    data = load_profiles(root)
    name, base_url = text(req, "name"), text(req, "base_url")
    if not name:
        raise EngineError("请填写服务名称。")
    if base_url and not web(base_url):
        raise EngineError("服务地址必须以 http:// 或 https:// 开头。")
    if text(req, "profile_id"):
        profile = find(data["profiles"], text(req, "profile_id"), "翻译服务不存在。")
    else:
        data["profiles"].append(profile := {"id": str(uuid.uuid4()), "api_key": ""})
    profile.update(name=name, model=text(req, "model"), base_url=base_url)
    if isinstance(req.get("api_key"), str):  # omitted keeps the stored key, "" clears it
        profile["api_key"] = req["api_key"].strip()
    data["active_id"] = data["active_id"] or profile["id"]
    return {**save_profiles(root, data), "saved_id": profile["id"]}


def a_profile_delete(req, root, job):
    data = load_profiles(root)
    data["profiles"].remove(find(data["profiles"], req.get("profile_id"), "翻译服务不存在。"))
    if not any(p["id"] == data["active_id"] for p in data["profiles"]):
        data["active_id"] = data["profiles"][0]["id"] if data["profiles"] else ""
    return save_profiles(root, data)


def a_profile_activate(req, root, job):
    data = load_profiles(root)
    data["active_id"] = find(data["profiles"], req.get("profile_id"), "翻译服务不存在。")["id"]
    return save_profiles(root, data)


# --- glossaries
# Text format: one "source = target" per line, a source alone is kept untranslated, "#" starts a comment.

BUILTIN = [
    {"id": "builtin-computing-en-zh", "name": "计算机术语（英→中）", "source_language": "en", "target_language": "zh",
     "text": "# 内置术语表，只读；复制后可修改\nalgorithm = 算法\nneural network = 神经网络\nmachine learning = 机器学习\n"
             "deep learning = 深度学习\ndataset = 数据集\ncompiler = 编译器\noperating system = 操作系统\n"
             "database = 数据库\nbandwidth = 带宽\nlatency = 延迟\ncache = 缓存\nthread = 线程\nGPU\nCPU\nAPI"},
]


def load_glossaries(root):
    return read_json(os.path.join(root, "glossaries.json"), {"glossaries": [], "last_used": []})


def save_glossaries(root, data):
    write_json(os.path.join(root, "glossaries.json"), data)


def parse_entries(body):
    entries = []
    for line in body.split("\n"):
        source, _, target = line.partition("\t" if "\t" in line.strip() else "=")
        if source.strip() and not line.strip().startswith("#"):
            entries.append((source.strip(), target.strip()))
    return entries


def summary(g):
    return {"id": g["id"], "name": g["name"], "entries": len(parse_entries(g["text"])), "builtin": g in BUILTIN,
            "source_language": g["source_language"], "target_language": g["target_language"]}


def find_glossary(data, glossary_id, writable=False):
    g = find(BUILTIN + data["glossaries"], glossary_id, "术语表不存在。")
    if writable and g in BUILTIN:
        raise EngineError("内置术语表不能修改，请先复制一份。")
    return g


def new_glossary(data, name, body="", source="", target=""):
    g = {"id": str(uuid.uuid4()), "name": name, "text": body, "source_language": source, "target_language": target}
    data["glossaries"].append(g)
    return g


def a_glossaries(req, root, job):
    data = load_glossaries(root)
    return {"glossaries": [summary(g) for g in BUILTIN + data["glossaries"]], "last_used": data["last_used"]}


def a_glossary_get(req, root, job):
    g = find_glossary(load_glossaries(root), req.get("glossary_id"))
    return {**summary(g), "text": g["text"]}


def a_glossary_create(req, root, job):
    data = load_glossaries(root)
    g = new_glossary(data, text(req, "name") or "新术语表", "", text(req, "source_language"), text(req, "target_language"))
    save_glossaries(root, data)
    return summary(g)


def a_glossary_update(req, root, job):
    data = load_glossaries(root)
    g = find_glossary(data, req.get("glossary_id"), writable=True)
    g.update(name=text(req, "name") or g["name"],
             text=(req["text"] if isinstance(req.get("text"), str) else g["text"]).replace("\r\n", "\n"),
             source_language=text(req, "source_language"), target_language=text(req, "target_language"))
    save_glossaries(root, data)
    return summary(g)


def a_glossary_duplicate(req, root, job):
    data = load_glossaries(root)
    g = find_glossary(data, req.get("glossary_id"))
    copy = new_glossary(data, g["name"] + " 副本", g["text"], g["source_language"], g["target_language"])
    save_glossaries(root, data)
    return summary(copy)


def a_glossary_delete(req, root, job):
    data = load_glossaries(root)
    data["glossaries"].remove(g := find_glossary(data, req.get("glossary_id"), writable=True))
    data["last_used"] = [i for i in data["last_used"] if i != g["id"]]
    save_glossaries(root, data)
    lib = load_library(root)
    for doc in lib["documents"]:
        doc["glossary_ids"] = [i for i in doc["glossary_ids"] if i != g["id"]]
    save_library(root, lib)
    return {"deleted": g["id"]}


def a_glossary_import(req, root, job):
    """.csv/.tsv: two columns; .txt: "source = target" or Tab-separated lines."""
    path = text(req, "path")
    ext = os.path.splitext(path)[1].lower()
    if ext not in (".txt", ".csv", ".tsv"):
        raise EngineError("只能导入 .txt、.csv 或 .tsv 文件。")
    try:
        with open(path, encoding="utf-8-sig", errors="replace") as f:
            raw = f.read().splitlines()
    except OSError as error:
        raise EngineError(f"无法读取文件：{error.strerror or error}") from error
    rows = csv.reader(raw) if ext == ".csv" else [line.partition("=")[::2] if ext == ".txt" and "=" in line
                                                  else line.split("\t") for line in raw]
    lines = []
    for row in rows:
        cells = [c.strip() for c in row] + [""]
        if cells[0] and not cells[0].startswith("#") and not (not lines and cells[0].lower() in ("source", "term", "原文", "术语")):
            lines.append(f"{cells[0]} = {cells[1]}" if cells[1] else cells[0])
    if not lines:
        raise EngineError("文件中没有可导入的术语。")
    data = load_glossaries(root)
    g = new_glossary(data, os.path.splitext(os.path.basename(path))[0], "\n".join(lines))
    save_glossaries(root, data)
    return summary(g)


def a_glossary_export(req, root, job):
    g = find_glossary(load_glossaries(root), req.get("glossary_id"))
    dest = destination(req, ".txt", ".csv")
    out = io.StringIO()
    if dest.lower().endswith(".csv"):
        csv.writer(out, lineterminator="\n").writerows([("source", "target")] + parse_entries(g["text"]))
    else:
        out.write(g["text"].rstrip("\n") + "\n")
    write_bytes(dest, out.getvalue().encode("utf-8"))
    return {"path": dest}


def a_glossary_add_terms(req, root, job):
    """glossary_id null creates "<document> 术语"; the glossary is linked to the document."""
    lib = load_library(root)
    rec = get_doc(lib, req.get("document_id"))
    terms = {}
    for term in req.get("terms") or []:
        source, target = str(term.get("source") or "").strip(), str(term.get("target") or "").strip()
        if source and "=" not in source:
            terms[source.lower()] = f"{source} = {target}" if target else source
    if not terms:
        raise EngineError("没有要加入的术语。")
    data = load_glossaries(root)
    if req.get("glossary_id"):
        g = find_glossary(data, req.get("glossary_id"), writable=True)
    else:
        g = new_glossary(data, os.path.splitext(rec["name"])[0] + " 术语", "", rec["source_language"], rec["target_language"])
    lines = []
    for line in g["text"].split("\n") if g["text"] else []:
        key = "" if line.lstrip().startswith("#") else line.partition("=")[0].strip().lower()
        lines.append(terms.pop(key) if key in terms else line)
    g["text"] = "\n".join(lines + list(terms.values()))
    data["last_used"] = [g["id"]] + [i for i in data["last_used"] if i != g["id"]]
    save_glossaries(root, data)
    if g["id"] not in rec["glossary_ids"]:
        rec["glossary_ids"].append(g["id"])
        save_library(root, lib)
    return {"glossary_id": g["id"], "entries": len(parse_entries(g["text"]))}


def term_replacer(root, ids, source, target):
    """One pass, longest term first, over the terms of the glossaries whose languages fit."""
    data, terms = load_glossaries(root), {}
    for g in BUILTIN + data["glossaries"]:
        if g["id"] in ids and g["source_language"] in ("", source) and g["target_language"] in ("", target):
            for s, t in parse_entries(g["text"]):
                terms[s.lower()] = (s, t)  # the last line wins, and the user's glossaries over the built-in one
    if not terms:
        return lambda value: value
    edge = lambda c: "[A-Za-z0-9]" if c.isascii() and c.isalnum() else None
    parts = []
    for s, _ in sorted(terms.values(), key=lambda t: -len(t[0])):
        before, after = edge(s[0]), edge(s[-1])
        parts.append((f"(?<!{before})" if before else "") + re.escape(s) + (f"(?!{after})" if after else ""))
    pattern = re.compile("|".join(parts), re.IGNORECASE)
    return lambda value: pattern.sub(lambda m: terms.get(m.group(0).lower(), ("", ""))[1] or m.group(0), value)


# --- translation (the reading)

def parse_pages(spec, count):
    """1-based ranges such as "1-5, 8" to sorted 0-based indexes; none means every page."""
    if not isinstance(spec, str) or not spec.strip():
        return list(range(count))
    pages = set()
    for part in re.split(r"[,，;；\s]+", re.sub(r"\s*[-–—~]\s*", "-", spec.strip())):
        match = re.fullmatch(r"(\d+)(?:-(\d+))?", part)
        if not match or not 1 <= int(match[1]) <= int(match[2] or match[1]) <= count:
            raise EngineError(f"页码范围无效：{part}（共 {count} 页）")
        pages.update(range(int(match[1]) - 1, int(match[2] or match[1])))
    return sorted(pages)


def same_row(a, b):
    return abs(a[1] - b[1]) < 3 and (a[0] >= b[2] or a[2] <= b[0])


def page_blocks(page, tables):
    """Text blocks in displayed-page coordinates; lines or short blocks side by side on one row are table cells."""
    items = []
    for b in page.get_text("dict")["blocks"]:
        lines = [l for l in b.get("lines", ()) if any(s["text"].strip() for s in l["spans"])]
        row = any(same_row(l["bbox"], m["bbox"]) for l in lines for m in lines if l is not m)
        for bbox, group in [(l["bbox"], [l]) for l in lines] if row else [(b["bbox"], lines)] if lines else []:
            spans = [s for l in group for s in l["spans"] if s["text"].strip()]
            items.append({"bbox": bbox, "kind": "table_cell" if row else "text", "lines": len(group),
                          "text": " ".join(" ".join("".join(s["text"] for s in l["spans"]).split()) for l in group),
                          "size": max(s["size"] for s in spans), "bold": all(s["flags"] & 16 for s in spans),
                          "color": spans[0]["color"], "indent": max(0.0, group[0]["bbox"][0] - bbox[0])})
    texts = [i for i in items if i["kind"] == "text"]
    sizes = sorted(i["size"] for i in texts)
    body_size = sizes[len(sizes) // 2] if sizes else 10
    short = lambda i: len(i["text"]) < 60 and i["lines"] <= 2
    for item in texts:
        if short(item) and any(o is not item and short(o) and same_row(item["bbox"], o["bbox"]) for o in texts):
            item["kind"] = "table_cell"
        elif len(item["text"]) < 200 and (item["size"] >= body_size * 1.2 or
                                          item["bold"] and item["lines"] == 1 and not item["text"].endswith(".")):
            item["kind"] = "heading"
    blocks = []
    for n, item in enumerate(items, 1):
        kind, color = item["kind"], item["color"]
        blocks.append({"id": f"p{page.number + 1}-b{n}", "bbox": [round(v, 2) for v in fitz.Rect(item["bbox"]) * page.rotation_matrix],
                       "kind": {"table_cell": "text" if tables else "table"}.get(kind, kind),
                       "sourceType": {"text": "paragraph"}.get(kind, kind), "status": "preserved",
                       "sourceText": item["text"], "translatedText": "", "translatedTemplate": "", "inlineMath": [],
                       "error": "", "model": "", "backgroundColor": [255, 255, 255],
                       "foregroundColor": [color >> 16 & 255, color >> 8 & 255, color & 255],
                       "firstLineIndent": round(item["indent"], 2), "sourceFontSize": round(item["size"], 2),
                       "sourceBold": item["bold"]})
    return blocks


def translate_block(block, replace_terms, target, model):
    """Untranslated tables stay "preserved" source regions."""
    if block["kind"] in ("text", "heading") and block["sourceText"]:
        block.update(status="translated", model=model, error="",
                     translatedText=f"[{target}] {replace_terms(block['sourceText'])}")
    return block


def a_translate(req, root, job):
    """Builds, appends to or retries blocks of the reading, saving it after every page."""
    rec = doc_of(root, req)
    if rec["trashed"]:
        raise EngineError("回收站中的文档不能翻译，请先恢复。")
    profiles = load_profiles(root)["profiles"]
    profile = find(profiles, req.get("service_id"), "所选翻译服务不存在，请重新选择。" if profiles else "请先配置翻译服务。")
    reading_file, reading = doc_file(root, rec["id"], "reading.json"), reading_of(rec)
    earlier = reading_of(rec)  # what a cancel puts back
    retry_ids, retry_terms = set(strings(req.get("retryBlockIds"))), [fold(t) for t in strings(req.get("retry_terms"))]
    glossary_ids = strings(req["glossary_ids"]) if isinstance(req.get("glossary_ids"), list) else rec["glossary_ids"]
    wanted = lambda b: b["id"] in retry_ids or any(t in fold(b["sourceText"]) for t in retry_terms)
    if retrying := bool(retry_ids or retry_terms):  # retries keep the reading's own languages and table setting
        if not reading:
            raise EngineError("还没有阅读稿，无法重试。")
        source, target, tables = reading["source_language"], reading["target_language"], reading["translate_tables"]
        todo = sorted(int(k) for k, page in reading["pages"].items() if any(map(wanted, page["blocks"])))
    else:
        source = text(req, "sourceLanguage") or rec["source_language"]
        target = text(req, "targetLanguage") or rec["target_language"]
        tables = req.get("translateTables") is not False
        todo = parse_pages(req.get("pages"), rec["page_count"])
        if not (req.get("append") and reading):
            reading = {"source_language": source, "target_language": target, "pages": {}}
        elif (reading["source_language"], reading["target_language"]) != (source, target):
            raise EngineError("追加的页面必须与现有阅读稿使用相同的语言。")
    reading.update(translate_tables=tables, service_id=profile["id"], model=profile["model"], glossary_ids=glossary_ids)
    replace_terms = term_replacer(root, glossary_ids, source, target)
    previous, done = rec["status"], 0
    change_doc(root, rec["id"], status="running")

    def finish(status):
        fields = {"status": status}
        if done:
            fields.update(reading_path=reading_file, reading_source_language=source, reading_target_language=target,
                          reading_pages=sorted(int(k) + 1 for k in reading["pages"]), reading_translate_tables=tables,
                          glossary_ids=glossary_ids, translation_service_id=profile["id"])
            fields.update({} if retrying else {"source_language": source, "target_language": target})
        return change_doc(root, rec["id"], **fields)

    try:
        job.stage(f"正在翻译 {len(todo)} 页…" if todo else "没有需要重译的段落。")
        with fitz.open(rec["input_path"]) as pdf:
            for n, index in enumerate(todo, 1):
                job.check()
                if retrying:
                    for block in filter(wanted, reading["pages"][str(index)]["blocks"]):
                        translate_block(block, replace_terms, target, profile["model"])
                else:
                    blocks = [translate_block(b, replace_terms, target, profile["model"]) for b in page_blocks(pdf[index], tables)]
                    reading["pages"][str(index)] = {"page_status": "translated", "blocks": blocks}
                write_json(reading_file, reading)
                done += 1
                job.progress(n / len(todo), f"已{'重译' if retrying else '翻译'}第 {index + 1} 页（{n}/{len(todo)}）")
    except Exception as error:  # cancelled or failed: what was done stays as a partial reading
        if isinstance(error, Cancelled) and (retrying or not (req.get("append") and earlier)):  # but only appended pages outlive a cancel
            write_json(reading_file, earlier) if earlier else remove(reading_file)
            done = 0
        finish("partial" if done else previous or ("cancelled" if isinstance(error, Cancelled) else "failed"))
        raise
    if glossary_ids:
        data = load_glossaries(root)
        data["last_used"] = glossary_ids
        save_glossaries(root, data)
    return {"document": finish(previous if retrying and previous in ("completed", "partial") else "completed"),
            "message": "翻译完成"}


def a_reading_page(req, root, job):
    rec = doc_of(root, req)
    index = integer(req, "page")
    if not 0 <= index < rec["page_count"]:
        raise EngineError(f"页码超出范围：{index}")
    page = (reading_of(rec) or {}).get("pages", {}).get(str(index)) or {"page_status": "not_selected", "blocks": []}
    # no backgroundBlocks: without a background image the client then places every block itself
    return {"page": index, "page_status": page["page_status"], "blocks": page["blocks"], "error": "",
            "decorations_error": "", "backgroundImage": "", "decorationsImage": ""}


def wrap(value, size, width):
    """Greedy wrap; Latin-1 words in Helvetica, other characters in the CJK font."""
    font = lambda run: "helv" if run[0] <= "\xff" else "china-s"
    measure = lambda run: fitz.get_text_length(run, fontname=font(run), fontsize=size)
    lines, line, x = [], [], 0.0
    for unit in re.findall(r"[!-\xff]+ *|[^\x00-\xff] *| +", " ".join(value.split())):
        if line and x + measure(unit.rstrip() or unit) > width:
            lines.append(line)
            line, x = [], 0.0
        if line and font(line[-1]) == font(unit):
            line[-1] += unit
        else:
            line.append(unit)
        x += measure(unit)
    return [[(run, font(run), measure(run)) for run in line] for line in lines + [line]]


def draw_translation(page, blocks):
    """Each translated block over white, the type shrunk until it fits."""
    for block in blocks:
        if block["status"] != "translated":
            continue
        rect = fitz.Rect(block["bbox"]) * page.derotation_matrix  # drawn along the original text direction
        page.draw_rect(rect, color=None, fill=(1, 1, 1))
        size = max(block["sourceFontSize"] or 10, 4.5)
        while len(lines := wrap(block["translatedText"], size, rect.width)) * size * 1.2 > rect.height + size * 0.3 and size > 4:
            size -= 0.5
        for row, line in enumerate(lines):
            x = rect.x0
            for run, font, width in line:
                page.insert_text((x, rect.y0 + size * (1 + 1.2 * row)), run, fontname=font, fontsize=size,
                                 color=tuple(c / 255 for c in block["foregroundColor"]))
                x += width


def a_export_reading(req, root, job):
    """bilingual: each translated page follows its original."""
    rec = doc_of(root, req)
    if req.get("kind") not in ("translated", "bilingual"):
        raise EngineError(f"不支持的导出类型：{req.get('kind')}")
    dest = destination(req, ".pdf")
    reading = reading_of(rec)
    if not reading or not reading["pages"]:
        raise EngineError("该文档还没有译文，请先翻译。")
    with fitz.open(rec["input_path"]) as source, fitz.open() as out:
        for index in range(source.page_count):
            job.check()
            out.insert_pdf(source, from_page=index, to_page=index)
            if page := reading["pages"].get(str(index)):
                if req["kind"] == "bilingual":
                    out.insert_pdf(source, from_page=index, to_page=index)
                draw_translation(out[-1], page["blocks"])
            job.progress((index + 1) / source.page_count, f"正在导出第 {index + 1}/{source.page_count} 页")
        save_pdf(out, dest)
    return {"outputPath": dest, "message": f"已导出：{dest}"}


# --- term suggestions and assistant

def candidates(body):
    """Acronyms, runs of 2-4 capitalised words, pairs of longer lower-case words."""
    for sentence in re.split(r"[.!?;:,()\[\]{}\"“”]+", " ".join(body.split())):
        words, run = re.findall(r"[A-Za-z][A-Za-z0-9\-]*", sentence), []
        for word in words + [""]:
            if word[:1].isupper() and word.lower() not in STOP:
                run.append(word)
                continue
            if 2 <= len(run) <= 4:
                yield " ".join(run)
            run = []
        yield from (w for w in words if 2 <= len(w) <= 8 and w.isupper())
        for a, b in zip(words, words[1:]):
            if a.islower() and b.islower() and min(len(a), len(b)) > 3 and a not in STOP and b not in STOP:
                yield f"{a} {b}"


def a_suggest_terms(req, root, job):
    """Frequent terms not yet in the glossary (without one: in the document's glossaries)."""
    rec = doc_of(root, req)
    data = load_glossaries(root)
    ids = [req["glossary_id"]] if req.get("glossary_id") else rec["glossary_ids"]
    known = {s.lower() for g in BUILTIN + data["glossaries"] if g["id"] in ids for s, _ in parse_entries(g["text"])}
    counts, shown = Counter(), {}
    with fitz.open(rec["input_path"]) as pdf:
        total = pdf.page_count
        for page in pdf:
            job.check()
            for block in page.get_text("blocks"):
                for term in candidates(block[4]):
                    counts[term.lower()] += 1
                    shown.setdefault(term.lower(), term)
            job.progress((page.number + 1) / total, f"正在分析第 {page.number + 1}/{total} 页…",
                         items_completed=page.number + 1, items_total=total)
    terms = [{"source": shown[k], "target": "", "count": c} for k, c in counts.most_common()
             if c >= (3 if shown[k].islower() else 2) and k not in known][:40]
    return {"terms": terms, "message": f"找到 {len(terms)} 个候选术语。" if terms else "没有找到新的候选术语。"}


def words_of(value):
    return {w for w in re.findall(r"[a-z0-9][a-z0-9\-]+|[\u3400-\u9fff]", value.lower()) if w not in STOP}


def a_ask(req, root, job):
    """The document's sentences sharing most words with the question and selection."""
    rec = doc_of(root, req)
    question, selected = text(req, "question"), text(req, "selected_text")
    if not question:
        raise EngineError("请输入问题。")
    current = req["page"] if isinstance(req.get("page"), int) else -1
    asked, context, scored = words_of(question), words_of(selected), []
    job.stage("正在读取文档…")
    with fitz.open(rec["input_path"]) as pdf:
        for page in pdf:
            job.check()
            for sentence in re.split(r"(?<=[.!?。！？])\s+", " ".join(page.get_text("text").split())):
                words = words_of(sentence)
                if len(sentence) >= 12 and (asked & words or context & words):
                    score = len(asked & words) + 0.3 * len(context & words) + (0.5 if page.number == current else 0)
                    scored.append((score, page.number, sentence[:500]))
            job.progress((page.number + 1) / pdf.page_count * 0.9, f"正在查找相关段落（第 {page.number + 1}/{pdf.page_count} 页）")
    top = sorted(scored, key=lambda s: (-s[0], s[1]))[:3]
    job.stage("正在整理回答…")
    lines = ["根据文档内容，与问题最相关的段落是："] + [f"{n}. 第 {i + 1} 页：“{s}”" for n, (_, i, s) in enumerate(top, 1)]
    if not top:
        lines = ["文档中没有找到与问题直接相关的段落。"]
        if selected:
            where = req["selection_page"] if isinstance(req.get("selection_page"), int) else current
            lines.append(f"你选中的文字（第 {where + 1} 页）：“{selected[:300]}”")
    return {"answer": "\n".join(lines), "citations": [{"page": i, "text": s} for _, i, s in top]}


def a_load_chat(req, root, job):
    rec = doc_of(root, req)
    return {"messages": read_json(doc_file(root, rec["id"], "chat.json"), [])}


def a_save_chat(req, root, job):
    rec = doc_of(root, req)
    messages = req.get("messages")
    if not isinstance(messages, list) or not all(
            isinstance(m, dict) and m.get("role") in ("user", "assistant") and isinstance(m.get("text"), str) for m in messages):
        raise EngineError("对话记录格式无效。")
    write_json(doc_file(root, rec["id"], "chat.json"), messages)
    return {"saved": True}


# --- literature (OpenAlex, Sci-Hub)

def load_settings(root):
    return read_json(os.path.join(root, "settings.json"), {})


def key_file(root):
    return os.path.join(root, "credentials", "openalex_api_key.txt")


def http_get(url):
    if not web(url):
        raise ValueError("只支持 http 或 https 地址")
    request = urllib.request.Request(url, headers={"User-Agent": "PageBridge/1.0 (engine stand-in)"})
    return urllib.request.urlopen(request, timeout=TIMEOUT)


def net_error(prefix, error):
    if isinstance(error, urllib.error.HTTPError):
        return EngineError(f"{prefix}：服务器返回 HTTP {error.code}。")
    return EngineError(f"{prefix}：{getattr(error, 'reason', None) or error}")


def fetch_pdf(url, target, job):
    """Downloads url into target (through target.part); returns (is it a PDF, final URL after redirects)."""
    part = target + ".part"
    os.makedirs(os.path.dirname(target), exist_ok=True)
    remove(target)
    try:
        with http_get(url) as response, open(part, "wb") as out:
            while chunk := response.read(65536):
                job.check()
                if out.tell() + len(chunk) > 200 * 1024 * 1024:
                    raise EngineError("文件超过 200 MB，已停止下载。")
                out.write(chunk)
        replace(part, target)
    finally:
        remove(part)
    with open(target, "rb") as f:
        return b"%PDF" in f.read(1024), response.geturl()


def embedded_pdf(path, base):
    """The PDF a Sci-Hub page embeds (iframe/embed) or links to (.pdf)."""
    with open(path, "rb") as f:
        page = f.read(5 * 1024 * 1024).decode("utf-8", "replace")
    match = re.search(r"<(?:iframe|embed)\b[^>]*?\bsrc\s*=\s*[\"']([^\"']+)[\"']", page, re.I) or \
        re.search(r"href\s*=\s*[\"']([^\"']+?\.pdf(?:[?#][^\"']*)?)[\"']", page, re.I)
    link = urllib.parse.urljoin(base, html.unescape(match[1])) if match else ""
    return link if web(link) else ""


def a_literature_settings(req, root, job):
    settings = load_settings(root)
    return {"source": settings.get("literature_source", "sciHub"),
            "scihub_base_url": settings.get("scihub_base_url", "https://sci-hub.ru"),
            "openalex_has_key": os.path.isfile(key_file(root)), "credential_storage": "本机文件"}


def a_literature_save_settings(req, root, job):
    base = text(req, "scihub_base_url").rstrip("/") or "https://sci-hub.ru"
    if req.get("source") not in ("sciHub", "openAccess"):
        raise EngineError("不支持的文献来源。")
    if not re.match(r"https?://[^/\s]+\S*$", base):
        raise EngineError("Sci-Hub 地址必须以 http:// 或 https:// 开头。")
    settings = load_settings(root)
    settings.update(literature_source=req["source"], scihub_base_url=base)
    write_json(os.path.join(root, "settings.json"), settings)
    if isinstance(req.get("openalex_api_key"), str):  # omitted keeps the stored key, "" clears it
        key = req["openalex_api_key"].strip()
        write_bytes(key_file(root), key.encode("utf-8")) if key else remove(key_file(root))
    return a_literature_settings(req, root, job)


def map_work(work):
    primary, best = work.get("primary_location") or {}, work.get("best_oa_location") or {}
    doi = re.sub(r"^https?://(dx\.)?doi\.org/", "", work.get("doi") or "", flags=re.I)
    return {"id": work.get("id") or "", "title": work.get("title") or work.get("display_name") or "",
            "authors": [(a.get("author") or {}).get("display_name", "") for a in work.get("authorships") or []],
            "publication": (primary.get("source") or {}).get("display_name") or "", "year": work.get("publication_year"),
            "doi": doi or None, "landing_url": primary.get("landing_page_url") or (f"https://doi.org/{doi}" if doi else work.get("id") or ""),
            "pdf_url": best.get("pdf_url") or primary.get("pdf_url") or ""}


def a_literature_search(req, root, job):
    query, page = text(req, "query")[:1000], max(integer(req, "page", 1), 1)
    if not query:
        raise EngineError("请输入检索词。")
    params = {"search": query, "page": page, "per-page": 20}
    if req.get("open_access_only"):
        params["filter"] = "is_oa:true"
    if os.path.isfile(key_file(root)):
        with open(key_file(root), encoding="utf-8") as f:
            params["api_key"] = f.read().strip()
    base = os.environ.get("PAGEBRIDGE_OPENALEX_URL", "https://api.openalex.org").rstrip("/")
    try:
        with http_get(f"{base}/works?{urllib.parse.urlencode(params)}") as response:
            data = json.loads(response.read(20 * 1024 * 1024).decode("utf-8"))
    except NET_ERRORS as error:
        raise net_error("文献检索失败", error) from error
    count = (data.get("meta") or {}).get("count") or 0
    return {"works": [map_work(w) for w in data.get("results") or []], "has_more": page * 20 < count}


def download_target(root, req):
    try:
        return os.path.join(root, "downloads", str(uuid.UUID(str(req.get("operation_id")))) + ".pdf")
    except ValueError as error:
        raise EngineError("下载操作编号无效。") from error


def a_literature_open(req, root, job):
    """Imports the work's PDF; a Sci-Hub page without one asks for the in-app browser."""
    work = req.get("work") if isinstance(req.get("work"), dict) else {}
    target = download_target(root, req)
    browser = {"requires_browser": True, "can_try_open_access": bool(work.get("pdf_url")),
               "message": "Sci-Hub 没有直接返回 PDF，请在内置浏览器中完成验证或下载。"}
    if (req.get("source") or a_literature_settings(req, root, job)["source"]) == "openAccess":
        if not work.get("pdf_url"):
            raise EngineError("这篇文献没有公开的 PDF。")
        job.stage("正在下载公开 PDF…")
        try:
            found, _ = fetch_pdf(work["pdf_url"], target, job)
        except NET_ERRORS as error:
            raise net_error("下载公开 PDF 失败", error) from error
        if not found:
            remove(target)
            raise EngineError("公开链接返回的不是 PDF 文件，请打开原文页面查看。")
    else:
        base = text(req, "scihub_base_url").rstrip("/") or a_literature_settings(req, root, job)["scihub_base_url"]
        doi = (work.get("doi") or "").strip()
        browser["page_url"] = page_url = text(req, "resolved_url") or (f"{base}/{doi}" if doi else "")
        if not page_url:
            raise EngineError("这篇文献没有 DOI，无法通过 Sci-Hub 获取。")
        job.stage("正在连接 Sci-Hub…")
        try:
            found, final = fetch_pdf(page_url, target, job)
            if not found and (link := embedded_pdf(target, final)):
                job.stage("正在下载 PDF…")
                found, _ = fetch_pdf(link, target, job)
        except urllib.error.HTTPError:  # Sci-Hub answers challenges and blocks with error pages
            found = False
        except NET_ERRORS as error:
            raise net_error("无法连接 Sci-Hub", error) from error
        if not found:
            remove(target)
            return browser
    job.stage("正在导入文档…")
    title = " ".join(re.sub(r'[\\/:*?"<>|]+', " ", work.get("title") or work.get("doi") or "文献").split())[:120]
    try:
        document = import_pdf(root, target, title + ".pdf")
    finally:
        remove(target)
    return {"requires_browser": False, "document": document, "message": "已下载并导入文档库。"}


def a_literature_cleanup(req, root, job):
    target = download_target(root, req)
    return {"removed": any([remove(target + ".part"), remove(target)])}


# --- updates
# The state lives in updates/state.json; a download runs on a thread of the local session. Every snapshot answers
# both client families: state/received/total/update and phase/release_name/download_bytes/downloaded_bytes/progress.

UPDATE_LOCK = threading.Lock()
DOWNLOAD = {"thread": None, "stop": None}
PHASES = {"ready": "downloaded", "error": "failed", "unsupported": "failed"}
GUIDANCE = {"error": "请检查网络连接或更新源后重试。", "unsupported": "请先升级 Windows 再安装此更新。",
            "ready": "安装时 PageBridge 会关闭并启动安装程序。"}


def state_file(root):
    return os.path.join(root, "updates", "state.json")


def installer_path(root, update):
    return os.path.join(root, "updates", f"PageBridge-{update['version']}-{update['sha256'][:16]}-setup.exe")


def save_state(root, base, **fields):
    write_json(state_file(root), state := {"received": 0, "error": "", **base, **fields})
    return state


def downloading_here():
    return DOWNLOAD["thread"] is not None and DOWNLOAD["thread"].is_alive()


def update_state(root):
    """A download whose thread is gone (its session ended) becomes an error."""
    state = read_json(state_file(root), {"state": "idle"})
    if state["state"] == "downloading" and not downloading_here():
        remove(installer_path(root, state["update"]) + ".part")
        state = save_state(root, state, state="error", received=0, error="下载已中断，请重新下载。")
    return state


def snapshot(state):
    u, current = state.get("update") or {}, state["state"]
    received, total = state.get("received", 0), state.get("total", 0)
    return {"state": current, "received": received, "total": total, "error": state.get("error", ""),
            "update": {k: u.get(k) for k in ("version", "build", "bytes", "minWindowsBuild", "releaseNotesURL")} if u else None,
            "phase": PHASES.get(current, current), "release_name": u.get("release_name", ""),
            "download_bytes": u.get("bytes", 0), "downloaded_bytes": received,
            "progress": received * 100 // total if total else 0, "notes_url": u.get("notes_url", ""),
            "action_guidance": GUIDANCE.get(current, "")}


def read_feed(root):
    """PAGEBRIDGE_UPDATE_FEED or settings "update_feed": a JSON file path or URL."""
    location = os.environ.get("PAGEBRIDGE_UPDATE_FEED") or load_settings(root).get("update_feed") or ""
    if not location:
        return None
    try:
        if web(location):
            with http_get(location) as response:
                feed = json.loads(response.read(1024 * 1024).decode("utf-8"))
        else:
            with open(location, encoding="utf-8") as f:
                feed = json.load(f)
    except NET_ERRORS as error:
        raise net_error("无法读取更新信息", error) from error
    if not (isinstance(feed, dict) and re.fullmatch(r"[0-9A-Za-z._-]+", str(feed.get("version", "")))
            and type(feed.get("build")) is int and type(feed.get("bytes")) is int and 0 < feed["bytes"] <= 2 ** 31
            and re.fullmatch(r"[0-9a-fA-F]{64}", str(feed.get("sha256", ""))) and isinstance(feed.get("installer"), str)):
        raise EngineError("更新信息无效：需要 version、build、bytes、sha256 和 installer。")
    installer, notes = feed["installer"], feed.get("notes_url") or feed.get("releaseNotesURL") or ""
    if not web(installer):  # relative to the feed
        installer = urllib.parse.urljoin(location, installer) if web(location) \
            else os.path.join(os.path.dirname(os.path.abspath(location)), installer)
    return {**feed, "installer": installer, "sha256": feed["sha256"].lower(), "notes_url": notes,
            "release_name": feed.get("release_name") or f"PageBridge {feed['version']}",
            "releaseNotesURL": feed.get("releaseNotesURL") or notes, "minWindowsBuild": feed.get("minWindowsBuild")}


def a_update_status(req, root, job):
    with UPDATE_LOCK:
        return snapshot(update_state(root))


def a_update_check(req, root, job):
    """An update has a build above settings "installed_build" (default 1)."""
    with UPDATE_LOCK:
        state = update_state(root)
    if state["state"] == "downloading":
        return snapshot(state)
    try:
        feed = read_feed(root)
        minimum = feed and feed["minWindowsBuild"]
        if feed is None or feed["build"] <= load_settings(root).get("installed_build", 1):
            state = {"state": "current"}
        elif sys.platform == "win32" and isinstance(minimum, int) and sys.getwindowsversion().build < minimum:
            state = {"state": "unsupported", "update": feed, "error": f"此更新需要 Windows 版本 {minimum} 或更高。"}
        elif not (state["state"] == "ready" and state["update"] == feed and os.path.isfile(installer_path(root, feed))):
            state = {"state": "available", "update": feed, "total": feed["bytes"]}
    except EngineError as error:
        state = {"state": "error", "error": str(error)}
    with UPDATE_LOCK:
        return snapshot(update_state(root) if downloading_here() else save_state(root, state))


def download_update(root, update, stop):
    path, digest, received, saved = installer_path(root, update), hashlib.sha256(), 0, 0.0

    def save(**fields):
        with UPDATE_LOCK:
            if not stop.is_set():
                save_state(root, {"update": update, "total": update["bytes"]}, received=received, **fields)

    try:
        source = http_get(update["installer"]) if web(update["installer"]) else open(update["installer"], "rb")
        with source, open(path + ".part", "wb") as out:
            while chunk := source.read(65536):
                if stop.is_set():
                    return
                out.write(chunk)
                digest.update(chunk)
                if (received := received + len(chunk)) > update["bytes"]:
                    raise EngineError("安装包比更新信息中的大小更大，已停止下载。")
                if time.monotonic() - saved > 0.2:
                    save(state="downloading")
                    saved = time.monotonic()
        if received != update["bytes"] or digest.hexdigest() != update["sha256"]:
            raise EngineError("安装包校验失败（大小或 SHA-256 不符），已删除。")
        replace(path + ".part", path)
        save(state="ready")
    except Exception as error:
        log(f"update download failed: {error!r}")
        received = 0
        save(state="error", error=str(error if isinstance(error, EngineError) else net_error("下载更新失败", error)))
    finally:
        remove(path + ".part")


def a_update_download(req, root, job):
    with UPDATE_LOCK:
        state = update_state(root)
        if state["state"] in ("downloading", "ready"):
            return snapshot(state)
        if not state.get("update") or state["state"] not in ("available", "cancelled", "error"):
            raise EngineError("没有可下载的更新，请先检查更新。")
        state = save_state(root, {"update": state["update"], "total": state["update"]["bytes"]}, state="downloading")
        stop = threading.Event()
        thread = threading.Thread(target=download_update, args=(root, state["update"], stop), daemon=True)
        DOWNLOAD.update(thread=thread, stop=stop)
        thread.start()
        return snapshot(state)


def a_update_cancel(req, root, job):
    """Changes nothing unless a download runs."""
    with UPDATE_LOCK:
        state = update_state(root)
        if state["state"] != "downloading":
            return snapshot(state)
        DOWNLOAD["stop"].set()
        state = save_state(root, {"update": state["update"], "total": state["update"]["bytes"]}, state="cancelled")
    DOWNLOAD["thread"].join(5)
    remove(installer_path(root, state["update"]) + ".part")
    return snapshot(state)


def a_update_prepare_install(req, root, job):
    with UPDATE_LOCK:
        state = update_state(root)
        if state["state"] != "ready":
            raise EngineError("更新安装包尚未下载完成。")
        update = state["update"]
        path = installer_path(root, update)
        if not os.path.isfile(path) or file_sha256(path) != update["sha256"]:
            raise EngineError("安装包已损坏或被删除，请重新下载。")
    return {"bytes": update["bytes"], "sha256": update["sha256"], "build": update["build"], "version": update["version"], "path": path}


# --- protocol

ACTIONS = {name[2:]: handler for name, handler in globals().items() if name.startswith("a_")}
ACTIONS.update({
    "list": lambda req, root, job: load_library(root)["documents"],
    "folders": lambda req, root, job: load_library(root)["folders"],
    "import": lambda req, root, job: import_pdf(root, req.get("path")),
    "move": lambda req, root, job: set_folder(root, req.get("document_id"), req.get("folder_id")),
    "setDocumentFolder": lambda req, root, job: set_folder(root, req.get("id"), req.get("folder_id")),
    "setDocumentFavorite": lambda req, root, job: change_doc(root, req.get("id"), favorite=bool(req.get("favorite"))),
    "setDocumentTrashed": lambda req, root, job: change_doc(root, req.get("id"), trashed=bool(req.get("trashed"))),
    "services": a_profiles, "export": a_export_reading, "glossary_suggest_terms": a_suggest_terms,
    "update_snapshot": a_update_status})


def dispatch(req, job):
    handler = ACTIONS.get(req.get("action"))
    if handler is None:
        raise EngineError(f"不支持的操作：{req.get('action')}")
    if not text(req, "dataRoot"):
        raise EngineError("请求缺少数据目录（dataRoot）。")
    root = os.path.abspath(req["dataRoot"])
    os.makedirs(root, exist_ok=True)
    return handler(req, root, job)


def failure(error):
    """Call it inside the except block."""
    if isinstance(error, EngineError):
        return error.code, str(error)
    log(traceback.format_exc())
    return "engine_error", f"引擎内部错误：{error}"


def encode(message):
    return (json.dumps(message, ensure_ascii=False) + "\n").encode("utf-8")


def write_line(line):
    sys.stdout.buffer.write(line)
    sys.stdout.buffer.flush()


def parse(raw):
    try:
        value = json.loads(raw.decode("utf-8"))
    except ValueError:
        return None
    return value if isinstance(value, dict) else None


def local(req):
    return req is not None and "requestId" in req and "protocolVersion" in req


def answer(req):
    reply = {"protocolVersion": 1, "requestId": req["requestId"]}
    try:
        line = encode({**reply, "ok": True, "result": dispatch(req, Job())})
        if len(line) <= MAX_LINE:
            return line
        code, message = "engine_error", "结果超过 1 MiB，无法返回。"
    except Exception as error:
        code, message = failure(error)
    return encode({**reply, "ok": False, "error": {"code": code, "message": message}})


def serve(req):
    """Local session: one envelope line per request line until stdin ends."""
    while True:
        if local(req):
            write_line(answer(req))
        else:
            log("ignored a line that is not a local-session request")
        raw = sys.stdin.buffer.readline()
        if not raw:
            return
        req = parse(raw)


def run_job(req):
    """ready, events, then one result or error; a cancel line stops it."""
    job_id, attempt_id, sequence, lock = str(uuid.uuid4()), str(uuid.uuid4()), 0, threading.Lock()

    def emit(kind, fields):
        nonlocal sequence
        with lock:
            sequence += 1
            head = {"protocolVersion": 1, "jobId": job_id, "attemptId": attempt_id, "sequence": sequence, "type": kind}
            line = encode({**fields, **head})
            write_line(line if len(line) <= MAX_LINE else encode({**head, "type": "error", "message": "结果超过 1 MiB，无法返回。"}))

    def watch():
        for raw in iter(sys.stdin.buffer.readline, b""):
            if (parse(raw) or {}).get("action") == "cancel":
                job.cancelled.set()

    job = Job(emit)
    threading.Thread(target=watch, daemon=True).start()
    if req is None:
        return emit("error", {"message": "请求格式无效。"})
    emit("ready", {})
    try:
        result = dispatch(req, job)
    except Cancelled:
        emit("error", {"message": "已取消"})
    except Exception as error:
        emit("error", {"message": failure(error)[1]})
    else:
        emit("result", result if isinstance(result, dict) else {"items": result})


def main():
    raw = sys.stdin.buffer.readline()
    if not raw:
        return
    if local(req := parse(raw)):
        serve(req)
    else:
        run_job(req)
        sys.stderr.flush()
        os._exit(0)  # the stdin watcher thread is still blocked in readline


if __name__ == "__main__":
    main()
