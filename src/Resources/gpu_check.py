"""Finds which separation models may run on the graphics card.

gpu_check.py --out FILE [--best-dir DIR]
Each model present (htdemucs in Resources/models, the best model in DIR) runs on a short input on the graphics
card and on the CPU through onnxruntime; only models whose results agree are allowed. Where onnxruntime has no
graphics-card provider, none is. Writes {"allowed": [...], "summary": text, "models": {...}} to FILE.
"""
import argparse
import json
import os

import numpy as np

HERE = os.path.dirname(os.path.abspath(__file__))


def graphics_providers():
    try:
        import onnxruntime
    except ImportError:
        return None, []
    return onnxruntime, [p for p in onnxruntime.get_available_providers() if p != "CPUExecutionProvider"]


def agrees(onnxruntime, model, provider):
    """Runs the model on a short seeded input on the card and on the CPU; True when the outputs match."""
    sessions = [onnxruntime.InferenceSession(model, providers=p) for p in ([provider], ["CPUExecutionProvider"])]
    rng = np.random.default_rng(0)
    feed = {i.name: rng.standard_normal([d if isinstance(d, int) and d > 0 else 1 for d in i.shape]).astype(np.float32) * 0.1
            for i in sessions[0].get_inputs()}
    card, cpu = (s.run(None, feed) for s in sessions)
    return all(np.all(np.isfinite(a)) and np.allclose(a, b, rtol=1e-2, atol=1e-3) for a, b in zip(card, cpu))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--out", required=True)
    parser.add_argument("--best-dir")
    args = parser.parse_args()
    candidates = {"htdemucs": os.path.join(HERE, "models", "htdemucs.onnx")}
    for stems in (3, 6):
        if args.best_dir:
            candidates[f"bs_roformer_{stems}stem"] = os.path.join(args.best_dir, f"bs_roformer_{stems}stem.onnx")
    present = {name: path for name, path in candidates.items() if os.path.exists(path)}
    onnxruntime, providers = graphics_providers()
    models, allowed = {}, []
    if not providers:
        summary = "no graphics-card runtime here (onnxruntime with a graphics-card provider); the CPU is used"
    else:
        for name, path in present.items():
            try:
                models[name] = "agrees" if agrees(onnxruntime, path, providers[0]) else "differs"
            except Exception as error:  # a model the card can't run is simply not allowed
                models[name] = f"failed: {error}"
            if models[name] == "agrees":
                allowed.append(name)
        summary = f"{providers[0]}: {len(allowed)} of {len(present)} models agree with the CPU"
    with open(args.out, "w") as f:
        json.dump({"allowed": allowed, "summary": summary, "providers": providers, "models": models}, f)


if __name__ == "__main__":
    main()
