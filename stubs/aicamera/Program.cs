// Stand-in for the AI camera script that dorvovik runs as AICAMERA_SCRIPT_PATH (ENABLE_AICAMERA=true),
// for Windows, where dorvovik starts that path itself (aicamera.sh is the Linux one). The real script
// runs a detector on each frame. This one has no model: it hands every frame (13-byte header + JPEG,
// on stdin) back unchanged on stdout, so dorvovik serves it on AI_FRAME_SERVER_PORT as the AI live view.
Console.Error.WriteLine($"aicamera stand-in: camera {Environment.GetEnvironmentVariable("CAMERA_NO")}, AI frames on port {Environment.GetEnvironmentVariable("AI_FRAME_SERVER_PORT")}");
using var stdout = Console.OpenStandardOutput();
Console.OpenStandardInput().CopyTo(stdout);
