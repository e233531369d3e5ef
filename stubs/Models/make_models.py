"""Stand-ins for the YuNet face detector (face_detection_yunet_2023mar.onnx) and the SFace face
recogniser (face_recognition_sface_2021dec.onnx) that FaceEngine (src/Core/FaceModels.cs) embeds.
They are NOT face models: they compute their answers from the pixels with a few fixed ops, with the
same input/output names, shapes and layouts as the real ones.

Detector ("input" 1x3x640x640 BGR 0-255): a soft mask of bright pixels (luminance > 0.5). For each
cell at strides 8/16/32, cls = the cell itself is bright (mask mean > 0.8), obj = the one-cell band
between the 5x5 and 7x7 cells around it is dark (mean < 0.02), so an isolated bright disc on a dark
ground (diameter ~2-5 cells, ~29-145 px of the 640 input at the three strides) scores ~0.95 and
other pictures ~0. The box is centred on the bright pixels' centroid in the 7x7 window with the side
of a disc of the same area; the five landmarks sit at fixed places in that box (the 112x112
alignment template scaled so the crop spans 1.2 disc diameters).
Recogniser ("data" 1x3x112x112 RGB 0-255 -> "fc1" 1x128): the luminance of the aligned crop's
inner 64x64 (inside the disc), averaged to 8x16 cells, minus its mean. FaceEngine L2-normalises it.

Run with Debian's onnx: /usr/bin/python3 make_models.py (writes the two .onnx files beside it).
"""
import os
import numpy as np
from onnx import TensorProto, checker, helper, numpy_helper, save

HERE = os.path.dirname(os.path.abspath(__file__))
DET, CROP, WIN, LIT, DARK = 640, 1.2, 7, 0.8, 0.02
TEMPLATE = np.array([[38.2946, 51.6963], [73.5318, 51.5014], [56.0252, 71.7366],
                     [41.5493, 92.3655], [70.7299, 92.2041]], np.float32)


class Graph:
    def __init__(self):
        self.nodes, self.inits, self.n = [], [], 0

    def const(self, value):
        self.n += 1
        name = f"c{self.n}"
        self.inits.append(numpy_helper.from_array(np.asarray(value, np.float32 if np.asarray(value).dtype.kind == "f" else np.int64), name))
        return name

    def op(self, kind, *inputs, out=None, **attrs):
        self.n += 1
        out = out or f"t{self.n}"
        self.nodes.append(helper.make_node(kind, list(inputs), [out], **attrs))
        return out

    def save(self, name, inp, outs):
        graph = helper.make_graph(self.nodes, name, [inp], outs, self.inits)
        model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="make_models.py")
        model.ir_version = 7
        checker.check_model(model, full_check=True)
        save(model, os.path.join(HERE, name))


def detector():
    g = Graph()
    # Soft bright mask: sigmoid(20 * (luminance/255 - 0.5)), channels are B, G, R.
    lum = np.array([0.114, 0.587, 0.299], np.float32).reshape(1, 3, 1, 1) * 20 / 255
    mask = g.op("Sigmoid", g.op("Conv", "input", g.const(lum), g.const([-10.0])))
    centres = np.arange(DET, dtype=np.float32) + 0.5
    mx = g.op("Mul", mask, g.const(centres.reshape(1, 1, 1, DET)))
    my = g.op("Mul", mask, g.const(centres.reshape(1, 1, DET, 1)))
    stack = g.op("Concat", mask, mx, my, axis=1)
    kp = ((TEMPLATE - 56) / 56 * CROP).reshape(1, 10, 1, 1)  # landmarks from the box centre, per radius
    half = WIN // 2
    # For the band test the mask's edge pixels are repeated outwards, so a disc cut by the picture's
    # (or a tile's) edge isn't taken for a small blob with dark around it.
    margin = half * 32
    edgy = g.op("Pad", mask, g.const([0, 0, margin, margin, 0, 0, margin, margin]), mode="edge")
    outs = []
    for s in (8, 16, 32):
        n = DET // s
        # Per cell: mean mask (centre), and mask, x*mask, y*mask averaged over the 7x7 cells around it.
        cells = g.op("AveragePool", stack, kernel_shape=[s, s], strides=[s, s])
        centre = g.op("Slice", cells, g.const([0]), g.const([1]), g.const([1]))
        window = g.op("AveragePool", cells, kernel_shape=[WIN, WIN], pads=[half] * 4, count_include_pad=1)
        lit, ax, ay = (g.op("Slice", window, g.const([c]), g.const([c + 1]), g.const([1])) for c in range(3))
        # The band between the 5x5 and 7x7 cells, from the mask with its edges repeated.
        edged = g.op("AveragePool", g.op("Slice", edgy, g.const([margin - half * s] * 2),
                                         g.const([margin + DET + half * s] * 2), g.const([2, 3])),
                     kernel_shape=[s, s], strides=[s, s])
        outer = g.op("AveragePool", edged, kernel_shape=[WIN, WIN])
        inner = g.op("AveragePool", g.op("Slice", edged, g.const([1, 1]), g.const([n + 2 * half - 1] * 2), g.const([2, 3])),
                     kernel_shape=[WIN - 2, WIN - 2])
        band = g.op("Sub", g.op("Mul", outer, g.const(WIN * WIN / (4 * WIN - 4))),
                    g.op("Mul", inner, g.const((WIN - 2) ** 2 / (4 * WIN - 4))))
        cls = g.op("Sigmoid", g.op("Mul", g.op("Sub", centre, g.const(LIT)), g.const(25.0)))
        obj = g.op("Sigmoid", g.op("Mul", g.op("Sub", g.const(DARK), band), g.const(150.0)))
        # Box centre = the bright pixels' centroid, in cells from the cell's corner as the decoder reads it.
        area = g.op("Add", lit, g.const(1e-6))
        grid = np.arange(n, dtype=np.float32) * s
        dx = g.op("Div", g.op("Sub", g.op("Div", ax, area), g.const(grid.reshape(1, 1, 1, n))), g.const(float(s)))
        dy = g.op("Div", g.op("Sub", g.op("Div", ay, area), g.const(grid.reshape(1, 1, n, 1))), g.const(float(s)))
        # Radius in cells of a disc with the window's bright area (WIN^2 cells * mean); box side 2r.
        r = g.op("Sqrt", g.op("Mul", area, g.const(WIN * WIN / np.pi)))
        logw = g.op("Log", g.op("Mul", r, g.const(2.0)))
        kps = g.op("Add", g.op("Concat", *[dx, dy] * 5, axis=1), g.op("Mul", r, g.const(kp)))
        flat = lambda x, c: g.op("Reshape", g.op("Transpose", x, perm=[0, 2, 3, 1]), g.const([1, n * n, c]))
        outs += [(g.op("Reshape", cls, g.const([1, n * n, 1]), out=f"cls_{s}"), n, 1),
                 (g.op("Reshape", obj, g.const([1, n * n, 1]), out=f"obj_{s}"), n, 1),
                 (g.op("Identity", flat(g.op("Concat", dx, dy, logw, logw, axis=1), 4), out=f"bbox_{s}"), n, 4),
                 (g.op("Identity", flat(kps, 10), out=f"kps_{s}"), n, 10)]
    inp = helper.make_tensor_value_info("input", TensorProto.FLOAT, [1, 3, DET, DET])
    g.save("face_detection_yunet_2023mar.onnx", inp,
           [helper.make_tensor_value_info(name, TensorProto.FLOAT, [1, n * n, c]) for name, n, c in outs])


def recognizer():
    g = Graph()
    lum = np.array([0.299, 0.587, 0.114], np.float32).reshape(1, 3, 1, 1) / 255  # channels R, G, B
    y = g.op("Conv", "data", g.const(lum))
    inner = g.op("Slice", y, g.const([24, 24]), g.const([88, 88]), g.const([2, 3]))
    cells = g.op("Flatten", g.op("AveragePool", inner, kernel_shape=[8, 4], strides=[8, 4]), axis=1)
    g.op("Sub", cells, g.op("ReduceMean", cells, axes=[1], keepdims=1), out="fc1")
    inp = helper.make_tensor_value_info("data", TensorProto.FLOAT, [1, 3, 112, 112])
    g.save("face_recognition_sface_2021dec.onnx", inp, [helper.make_tensor_value_info("fc1", TensorProto.FLOAT, [1, 128])])


detector()
recognizer()
