#!/usr/bin/env python3
"""Stand-in models and sample documents for Cyriren.AI.OCR.

STAND-IN: the five ONNX files this script writes replace the product's trained networks, which
cannot be had here. They compute their answers from the pixels they are given (no box, class or
character is stored in them) and read documents drawn in the convention below, which this script
also draws into samples/. Put the real weights at the same output paths to use them instead.

Drawing convention: a text field is a dark-gray rectangle whose height H is split into 10 stripes;
stripes 1..8 carry the bits of each character's code (black = 1), one bit band H/4 wide per character
after a left margin of H/4, with a gap of H/4 after each band.

Run with Debian's python3 and its python3-onnx and python3-numpy: /usr/bin/python3 stubs/make_stubs.py
"""
import csv
import os
import struct
import zlib

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

HERE = os.path.dirname(os.path.abspath(__file__))
PATTERNS = os.path.join(HERE, "..", "src", "FixDocuments", "Categorizer", "Resources", "patterns_rel.csv")

# SegmentRecognizerConfig.TypeWrittenRuModelParametersConfig.Alphabets[0]
TW1_ALPHABET = (" !\"%()+,-./0123456789:;<=>?@[]~«»абвгдежзийклмнопрстуфхцчшщъыьэюяё№"
                " !\"%()+,-./0123456789:;<=>?@[]~«»АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ№")
# MrzRecognizer's RecognitionParametersConfig.Alphabets[0]
MRZ_ALPHABET = "0123456789<ABCDEFGHIJKLMNOPQRSTUVWXYZ"

FIELD_GRAY, PHOTO_GRAY = 40, 60


class Graph:
    """Collects nodes and constants under unique names."""

    def __init__(self):
        self.nodes, self.inits, self.count = [], [], 0

    def name(self, base):
        self.count += 1
        return f"{base}_{self.count}"

    def const(self, value, dtype=np.float32):
        name = self.name("c")
        self.inits.append(numpy_helper.from_array(np.asarray(value, dtype=dtype), name))
        return name

    def op(self, op_type, *inputs, out=None, **attrs):
        out = out or self.name(op_type.lower())
        self.nodes.append(helper.make_node(op_type, list(inputs), [out], **attrs))
        return out

    def save(self, path, inputs, outputs):
        graph = helper.make_graph(self.nodes, os.path.basename(path), inputs, outputs, self.inits)
        model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="make_stubs")
        model.ir_version = 7
        onnx.checker.check_model(model)
        onnx.save(model, path)


def read_codes(g, x, height, width, steps):
    """Reads the character code at columns 4t+2 of a gray [B,1,height,width] crop: [B,steps,1]."""
    f = lambda v: g.op("Cast", v, to=TensorProto.FLOAT)
    dark = g.op("ReduceMean", f(g.op("Less", x, g.const(0.5))), axes=[3], keepdims=1)
    rows = f(g.op("Greater", dark, g.const(0.9)))
    top = f(g.op("ArgMax", rows, axis=2, keepdims=1))
    reversed_rows = g.op("Gather", rows, g.const(np.arange(height - 1, -1, -1), np.int64), axis=2)
    bottom = g.op("Sub", g.const(height - 1.0), f(g.op("ArgMax", reversed_rows, axis=2, keepdims=1)))
    field_height = g.op("Add", g.op("Sub", bottom, top), g.const(1.0))
    stripe = g.const(((np.arange(10) + 0.5) / 10).reshape(1, 1, 10, 1))
    stripe_rows = g.op("Cast", g.op("Floor", g.op("Add", top, g.op("Mul", stripe, field_height))), to=TensorProto.INT64)
    columns = g.op("Gather", x, g.const(np.arange(steps) * 4 + 2, np.int64), axis=3)
    index = g.op("Expand", stripe_rows, g.const([1, 1, 10, steps], np.int64))
    samples = g.op("GatherElements", columns, index, axis=2)
    sl = lambda a, b: g.op("Slice", samples, g.const([a], np.int64), g.const([b], np.int64), g.const([2], np.int64))
    bits = f(g.op("Less", sl(1, 9), g.const(0.08)))
    weights = g.const((2.0 ** np.arange(8)).reshape(1, 1, 8, 1))
    code = g.op("ReduceSum", g.op("Mul", bits, weights), g.const([2], np.int64), keepdims=0)
    margin = sl(0, 1)
    valid = f(g.op("And", g.op("Greater", margin, g.const(0.08)), g.op("Less", margin, g.const(0.4))))
    valid = g.op("ReduceSum", valid, g.const([2], np.int64), keepdims=0)
    return g.op("Transpose", g.op("Mul", code, valid), perm=[0, 2, 1])


def logits(g, code, centres, out):
    """1 - (v - centre)^2 per class: positive only at the class whose centre is the code read."""
    diff = g.op("Sub", code, g.const(np.asarray(centres, np.float32).reshape(1, 1, -1)))
    return g.op("Sub", g.const(1.0), g.op("Mul", diff, diff), out=out)


def make_text_model(path):
    g = Graph()
    code = read_codes(g, "images", 32, 256, 64)
    logits(g, code, np.arange(len(TW1_ALPHABET) + 1), "logits")
    g.save(path, [helper.make_tensor_value_info("images", TensorProto.FLOAT, ["B", 1, 32, 256])],
           [helper.make_tensor_value_info("logits", TensorProto.FLOAT, ["B", 64, len(TW1_ALPHABET) + 1])])


def make_mrz_model(path):
    g = Graph()
    x = g.op("Transpose", "image_data", perm=[0, 3, 1, 2])
    code = read_codes(g, x, 32, 800, 200)
    # The field input takes no part in the reading; it is summed in at weight 0 so that it stays an input.
    code = g.op("Add", code, g.op("Mul", g.op("ReduceSum", "field_data", keepdims=1), g.const(0.0)))
    logits(g, code, list(range(1, len(MRZ_ALPHABET) + 1)) + [0], "logits")
    g.save(path, [helper.make_tensor_value_info("image_data", TensorProto.FLOAT, [1, 32, 800, 1]),
                  helper.make_tensor_value_info("field_data", TensorProto.FLOAT, [1, 100, 2])],
           [helper.make_tensor_value_info("logits", TensorProto.FLOAT, [1, 200, len(MRZ_ALPHABET) + 1])])


def make_script_classifier(path):
    g = Graph()
    mean = g.op("Unsqueeze", g.op("ReduceMean", "images", axes=[1, 2, 3], keepdims=0), g.const([1], np.int64))
    negative = g.op("Neg", mean)
    scores = g.op("Concat", negative, mean, negative, axis=1)
    g.op("ArgMax", scores, axis=1, keepdims=0, out="script")
    g.save(path, [helper.make_tensor_value_info("images", TensorProto.FLOAT, ["B", 1, 32, 256])],
           [helper.make_tensor_value_info("script", TensorProto.INT64, ["B"])])


def make_localizer(path):
    g = Graph()
    gray = g.op("Transpose", g.op("ReduceMean", "image_data", axes=[3], keepdims=1), perm=[0, 3, 1, 2])
    pool = lambda v: g.op("MaxPool", v, kernel_shape=[9, 9], pads=[4, 4, 4, 4])
    closed = g.op("Neg", pool(g.op("Neg", pool(gray))))
    classes = g.op("Concat", g.op("Sub", g.const(0.1), closed), g.op("Sub", closed, g.const(0.1)), axis=1)
    g.op("Transpose", classes, perm=[0, 2, 3, 1], out="mask")
    g.save(path, [helper.make_tensor_value_info("image_data", TensorProto.FLOAT, [1, 224, 224, 3])],
           [helper.make_tensor_value_info("mask", TensorProto.FLOAT, [1, 224, 224, 2])])


def make_detector(path, size=640, stride=8):
    g = Graph()
    f = lambda v: g.op("Cast", v, to=TensorProto.FLOAT)
    gray = g.op("ReduceMean", "images", axes=[1], keepdims=1)
    ink = g.op("MaxPool", f(g.op("Less", gray, g.const(0.3))), kernel_shape=[5, 5], pads=[2, 2, 2, 2])
    anchors = g.const(np.arange(size // stride) * stride + stride // 2, np.int64)

    def run(line, idx, axis, kernel, before, after):
        # First and past-the-end index of the ink run through each pixel of the anchor lines.
        start = g.op("Sub", idx, g.op("Mul", line, g.op("Add", idx, g.const(1.0))))
        start = g.op("Add", g.op("MaxPool", start, kernel_shape=kernel, pads=before), g.const(1.0))
        end = g.op("Add", idx, g.op("Mul", line, g.op("Sub", g.const(float(size)), idx)))
        end = g.op("Neg", g.op("MaxPool", g.op("Neg", end), kernel_shape=kernel, pads=after))
        return g.op("Gather", start, anchors, axis=axis), g.op("Gather", end, anchors, axis=axis)

    idx = np.arange(size, dtype=np.float32)
    rows = g.op("Gather", ink, anchors, axis=2)
    columns = g.op("Gather", ink, anchors, axis=3)
    x0, x1 = run(rows, g.const(idx), 3, [1, size], [0, size - 1, 0, 0], [0, 0, 0, size - 1])
    y0, y1 = run(columns, g.const(idx.reshape(-1, 1)), 2, [size, 1], [size - 1, 0, 0, 0], [0, 0, size - 1, 0])
    w, h = g.op("Sub", x1, x0), g.op("Sub", y1, y0)
    half = g.const(0.5)
    cx, cy = g.op("Mul", g.op("Add", x0, x1), half), g.op("Mul", g.op("Add", y0, y1), half)
    score = g.op("Mul", g.op("Gather", rows, anchors, axis=3),
                 f(g.op("GreaterOrEqual", g.op("Min", w, h), g.const(6.0))))
    mrz = g.op("Mul", score, f(g.op("Greater", w, g.op("Mul", h, g.const(12.0)))))
    photo = g.op("Mul", score, f(g.op("And", g.op("Greater", h, g.op("Mul", w, g.const(1.2))),
                                        g.op("GreaterOrEqual", w, g.const(40.0)))))
    zero = g.op("Mul", score, g.const(0.0))
    rows_out = [cx, cy, w, h, g.op("Mul", score, half), mrz, photo, zero, zero, g.op("Mul", score, g.const(0.75))]
    count = (size // stride) ** 2
    g.op("Reshape", g.op("Concat", *rows_out, axis=1), g.const([1, 10, count], np.int64), out="output0")
    g.save(path, [helper.make_tensor_value_info("images", TensorProto.FLOAT, [1, 3, size, size])],
           [helper.make_tensor_value_info("output0", TensorProto.FLOAT, [1, 10, count])])


def draw_field(codes, height):
    """A field of the convention: [height, width] gray values."""
    width = round(height * (0.25 + 0.5 * len(codes)))
    field = np.full((height, width), FIELD_GRAY, np.uint8)
    for i, code in enumerate(codes):
        x0, x1 = round(height * (0.25 + 0.5 * i)), round(height * (0.5 + 0.5 * i))
        for bit in range(8):
            if code >> bit & 1:
                field[round((bit + 1) * height / 10):round((bit + 2) * height / 10), x0:x1] = 0
    return field


def tw1_codes(text):
    return [TW1_ALPHABET.index(c) + 1 for c in text]


def mrz_codes(text):
    return [MRZ_ALPHABET.index(c) + 1 for c in text]


def paste(page, field, cx, cy):
    y0, x0 = round(cy - field.shape[0] / 2), round(cx - field.shape[1] / 2)
    page[y0:y0 + field.shape[0], x0:x0 + field.shape[1]] = field[..., None]


def draw_document(doctype, width, height, values, text_height, margin=90):
    """Draws each template field of doctype with its value on a white page on a black background."""
    page = np.full((height, width, 3), 255, np.uint8)
    with open(PATTERNS, encoding="utf-8") as patterns:
        for row in csv.DictReader(patterns):
            if row["doctype"] != doctype:
                continue
            x, y, w, h = (float(row[k]) for k in "xywh")
            cx, cy = (x + w / 2) * width, (y + h / 2) * height
            if row["model"] == "":
                page[round(y * height):round((y + h) * height), round(x * width):round((x + w) * width)] = PHOTO_GRAY
                continue
            lines = values[row["category"]]
            lines = lines if isinstance(lines, list) else [lines]
            size = 50 if row["model"] == "mrz" else text_height
            fields = [draw_field(mrz_codes(t) if row["model"] == "mrz" else tw1_codes(t), size) for t in lines]
            if row["rotate"] == "true":
                fields = [np.rot90(field, k=-1) for field in fields]
            pitch = size * 1.25
            for i, field in enumerate(fields):
                paste(page, field, cx, cy + (i - (len(fields) - 1) / 2) * pitch)
    sheet = np.zeros((height + 2 * margin, width + 2 * margin, 3), np.uint8)
    sheet[margin:margin + height, margin:margin + width] = page
    return sheet


def write_png(path, image):
    """8-bit RGB PNG from a BGR array, with zlib and struct only."""
    height, width, _ = image.shape
    raw = b"".join(b"\x00" + image[y, :, ::-1].tobytes() for y in range(height))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    with open(path, "wb") as png:
        png.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
                  + chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b""))


PASSPORT = {
    "issuer": ["ОТДЕЛОМ УФМС", "РОССИИ ПО Г. МОСКВЕ"],
    "issue_date": "15.07.2010",
    "issuer_code": "770-012",
    "doc_number_sp": "4510 123456",
    "last_name": "ИВАНОВ",
    "first_name": "ИВАН",
    "patronymic": "ИВАНОВИЧ",
    "sex": "МУЖ.",
    "dob": "01.02.1990",
    "mrz1": "PNRUSIVANOV<<IVAN<IVANOVI3<<<<<<<<<<<<<<<<<<",
    "mrz2": "4511234569RUS9002018M<<<<<<<0100715770012<32",
}

SNILS = {
    "snils_number": "123-456-789 01",
    "last_name": "ПЕТРОВА",
    "first_name": "АННА",
    "patronymic": "СЕРГЕЕВНА",
    "dob": "03.04.1985",
    "sex": "ЖЕН.",
}


def main():
    models, samples = os.path.join(HERE, "models"), os.path.join(HERE, "samples")
    os.makedirs(models, exist_ok=True)
    os.makedirs(samples, exist_ok=True)
    make_localizer(os.path.join(models, "localization_model.onnx"))
    make_detector(os.path.join(models, "detection_model_fix_docs.onnx"))
    make_text_model(os.path.join(models, "tw1_rec_model_2204.onnx"))
    make_mrz_model(os.path.join(models, "mrz_rec_model.onnx"))
    make_script_classifier(os.path.join(models, "script_clf_2904.onnx"))
    write_png(os.path.join(samples, "passport.png"), draw_document("rus_passport", 1250, 1760, PASSPORT, 79))
    write_png(os.path.join(samples, "snils.png"), draw_document("rus_snils", 1400, 900, SNILS, 60))


if __name__ == "__main__":
    main()
