"""PTZ service of the ONVIF camera stand-in (onvif_camera.py imports it): ContinuousMove,
AbsoluteMove, RelativeMove and Stop on the "main" profile, which move a simulated head
(pan and tilt -1..1, zoom 0..1; a continuous move runs at its velocity per second until Stop or
its Timeout)."""
import re, threading, time

TPTZ = "http://www.onvif.org/ver20/ptz/wsdl"
TT = "http://www.onvif.org/ver10/schema"
OPS = {"ContinuousMove", "AbsoluteMove", "RelativeMove", "Stop"}
LIMITS = [(-1.0, 1.0), (-1.0, 1.0), (0.0, 1.0)]
_lock = threading.Lock()
_pos = [0.0, 0.0, 0.0]
_vel = [0.0, 0.0, 0.0]
_since = _until = 0.0


def _settle():
    """Applies the running continuous move up to now (or its timeout)."""
    global _since
    end = min(time.monotonic(), _until)
    if end > _since:
        for i in range(3):
            _pos[i] = min(max(_pos[i] + _vel[i] * (end - _since), LIMITS[i][0]), LIMITS[i][1])
    _since = time.monotonic()


def _vector(call, name):
    """(pan, tilt, zoom) of <name><tt:PanTilt x y/><tt:Zoom x/></name>; None for an absent axis."""
    el = call.find(f"{{{TPTZ}}}{name}")
    pt = el.find(f"{{{TT}}}PanTilt") if el is not None else None
    zm = el.find(f"{{{TT}}}Zoom") if el is not None else None
    return (float(pt.get("x")) if pt is not None else None, float(pt.get("y")) if pt is not None else None,
            float(zm.get("x")) if zm is not None else None)


def handle(op, call):
    """The response body for op, or None when the profile has no PTZ."""
    global _until
    if call.findtext(f"{{{TPTZ}}}ProfileToken", "") != "main":
        return None
    with _lock:
        _settle()
        if op == "ContinuousMove":
            v = _vector(call, "Velocity")
            _vel[:] = [x or 0.0 for x in v]
            m = re.fullmatch(r"PT(\d+(?:\.\d+)?)S", call.findtext(f"{{{TPTZ}}}Timeout", "") or "")
            _until = time.monotonic() + (float(m.group(1)) if m else 3600.0)
        elif op in ("AbsoluteMove", "RelativeMove"):
            _until = 0.0
            v = _vector(call, "Position" if op == "AbsoluteMove" else "Translation")
            for i in range(3):
                if v[i] is not None:
                    p = v[i] if op == "AbsoluteMove" else _pos[i] + v[i]
                    _pos[i] = min(max(p, LIMITS[i][0]), LIMITS[i][1])
        elif op == "Stop":
            _until = 0.0
        print(f"PTZ {op}: pan={_pos[0]:.3f} tilt={_pos[1]:.3f} zoom={_pos[2]:.3f}", flush=True)
    return f'<tptz:{op}Response xmlns:tptz="{TPTZ}"/>'
