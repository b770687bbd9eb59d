@echo off
rem lc4 starts this as api_server\api_server.bat: the API server (stubs/api_server, published here as
rem api_server.exe). It reads the files watcher\dorvovik_release.bat gives MisaTro and listens on
rem 127.0.0.1:{api_server_port} of the config file.
setlocal
set DATA_DIR=%ProgramData%\JaldaRo\LiveCapture4

set DORVOVIK_LAUNCH_CONFIG_PATH=%DATA_DIR%\dorvovik\camera_config.json
set BOXID_FILE_PATH=%DATA_DIR%\dorvovik\boxid
set LOCALDB_FILEPATH=%DATA_DIR%\dorvovik\local.db
set MOUNT_ROOT_PATH=%DATA_DIR%\recordings
set AICAMERA_CONFIG_FILE_DIR=%DATA_DIR%\aiconfig
rem The account lc4 signs in with.
set API_SERVER_USER=cap
set API_SERVER_PASSWORD=cap

"%~dp0api_server.exe"
