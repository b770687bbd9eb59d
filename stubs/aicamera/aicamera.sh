#!/bin/bash
# Stand-in for the AI camera script that dorvovik runs as AICAMERA_SCRIPT_PATH (ENABLE_AICAMERA=true).
# The real script runs a detector on each frame. This one has no model: it hands every frame
# (13-byte header + JPEG, on stdin) back unchanged on stdout, so dorvovik serves it on
# AI_FRAME_SERVER_PORT as the AI live view.
echo "aicamera stand-in: camera ${CAMERA_NO}, AI frames on port ${AI_FRAME_SERVER_PORT}" >&2
exec cat
