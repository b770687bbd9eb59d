#!/usr/bin/env bash
# Stands in for the AI detect server script (DETECT_SERVER_SCRIPT_PATH): logs its start and the
# model file it was given to $STUB_STATE_DIR/detect_server.log, then waits until killed.
echo "start pid=$$ model=$DETECT_MODEL_FILE_PATH" >> "${STUB_STATE_DIR:?STUB_STATE_DIR is not set}/detect_server.log"
exec sleep infinity
