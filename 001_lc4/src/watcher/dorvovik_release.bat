@echo off
rem lc4 starts this as watcher\dorvovik_release.bat: the box, MisaTro (watcher\MisaTro\), which starts one
rem dorvovik (watcher\dorvovik\) per camera, with the environment both read. Data lives under
rem %ProgramData%\JaldaRo\LiveCapture4; lc4 reads api_server_port from dorvovik\camera_config.json there.
setlocal
set DATA_DIR=%ProgramData%\JaldaRo\LiveCapture4
if not exist "%DATA_DIR%\dorvovik" mkdir "%DATA_DIR%\dorvovik"
if not exist "%DATA_DIR%\recordings" mkdir "%DATA_DIR%\recordings"
if not exist "%DATA_DIR%\aiconfig" mkdir "%DATA_DIR%\aiconfig"

set DORVOVIK_MODULE_PATH=%~dp0dorvovik\dorvovik.exe
set DORVOVIK_LAUNCH_CONFIG_PATH=%DATA_DIR%\dorvovik\camera_config.json
set BOXID_FILE_PATH=%DATA_DIR%\dorvovik\boxid
set LOCALDB_FILEPATH=%DATA_DIR%\dorvovik\local.db
set MOUNT_ROOT_PATH=%DATA_DIR%\recordings
set AICAMERA_CONFIG_FILE_DIR=%DATA_DIR%\aiconfig
rem The AI camera: MisaTro copies the default AI config that ships beside it into AICAMERA_CONFIG_FILE_DIR
rem for each camera it adds (lc4's camera settings read and write that file), and dorvovik runs
rem AICAMERA_SCRIPT_PATH for a camera with AI on, here the stand-in aicamera\aicamera.exe (stubs/aicamera:
rem no detector, each frame handed back unchanged). The AI detect server (DETECT_SERVER_SCRIPT_PATH) is
rem not here; left unset, MisaTro starts none.
set ENABLE_AICAMERA=true
set AICAMERA_DEFAULT_CONFIG_FILE_PATH=%~dp0MisaTro\aicamera_default_config.json
set AICAMERA_SCRIPT_PATH=%~dp0aicamera\aicamera.exe
set LICENSE_FILE_PATH=%DATA_DIR%\license\license.json
rem The licence server's verifying key (X.509 SubjectPublicKeyInfo, base64; the licence server's own, not held
rem here, so until it is set every licence file fails its check), its activation endpoint and
rem the device register endpoint, on this machine (stubs/license_server, which refuses every activation,
rem and stubs/register_server).
set LICENSE_PUBLIC_KEY=LICENSE-SERVER-PUBLIC-KEY
set ACTIVATE_DEVICE_ENDPOINT=http://127.0.0.1:50081/activate
set REGISTER_DEVICE_ENDPOINT=http://127.0.0.1:50082/register

"%~dp0MisaTro\MisaTro.exe"
