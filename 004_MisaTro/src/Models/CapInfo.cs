/*
 * Holds one capture source's settings as a JSON-serialized model. It also compares an edited copy
 * against the current one to decide whether a restart or an auto-reconnect timer reset is needed,
 * and it owns that timer. IsNeedReboot and IsNeeUpdateAutoReconnect both call GetDifferences,
 * which reads public properties by reflection and returns the names that differ; each method then
 * keeps only the names it cares about. UpdateAutoReconnectTimer replaces the timer on each call
 * and, when auto_reconnect is on, raises the given handler with this object and its no.
 */
using misatro.Util;
using MisaTro.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace MisaTro.Models
{
    public class CapInfo
    {
        [JsonIgnore]
        public int ProcessId { get; set; } = -1; // ffmpeg process id
        public int no { get; set; } = -1;
        public string name { get; set; } = "";
        public string input_video_command { get; set; } = "";
        public string input_video_type { get; set; } = "";

        public string encode_command { get; set; } = "";

        public string description { get; set; } = "";   // どんなカメラか、利用用途

        public int event_recording_duration_sec { get; set; } = 30;


        public bool event_popup { get; set; } = true;       // イベント発生時にポップアップを出す

        public bool enable_record_movie { get; set; } = true;  // イベント用のファイル録画機能を有効にする

        public bool enable_aicamera { get; set; }    // 過検知防止する
        /// <summary>
        /// Seconds between automatic reconnects; the default 21600 becomes a six-hour TimeSpan in
        /// UpdateAutoReconnectTimer.
        /// </summary>
        public int auto_reconnect_interval_sec { get; set; } = 21600;
        public bool startup_recording { get; set; } // アプリケーション起動時に録画を開始する
        public bool event_recording { get; set; }   // イベント発生時に録画を開始する
        public bool auto_reconnect { get; set; }    // 一定時間ごとに自動で再接続する
        public bool event_sound { get; set; }
        public double event_sound_volunme_level { get; set; } = 0.5;
        public string event_sound_filepath { get; set; } = "";
        public bool event_app_notify { get; set; } = true;    // アプリにイベントを通知するか
        public PTZConfiguration? ptz_configuration { get; set; }
        public bool IsNeedReboot(CapInfo newInfo)
        {
            var diffs = GetDifferences(this, newInfo);
            // Only top-level names can match here: a difference inside ptz_configuration comes
            // back as a dotted path starting with "ptz_configuration." and so never makes this
            // return true.
            var targetProperties = new[] {
                "input_video_command",
                "encode_command",
                "enable_aicamera",
                "enable_record_movie",
            };

            diffs.RemoveAll(x => !targetProperties.Contains(x));

            return diffs.Count > 0;
        }
        public bool IsNeeUpdateAutoReconnect(CapInfo newInfo)
        {
            var diffs = GetDifferences(this, newInfo);
            var targetProperties = new[] {
                "auto_reconnect",
                "auto_reconnect_interval_sec",
            };

            diffs.RemoveAll(x => !targetProperties.Contains(x));

            return diffs.Count > 0;
        }
        /// <summary>
        /// Walks the public instance properties of a's type, recursing into any property that is
        /// not a simple type and building dotted paths as it goes. A null on exactly one side
        /// reports the current path, and null on both sides reports nothing. Simple values use
        /// Equals, so two boxed 0.5 doubles count as equal.
        /// </summary>
        public static List<string> GetDifferences(object a, object b, string path = "")
        {
            var diffs = new List<string>();

            if (a == null && b == null) return diffs;

            if (a == null || b == null)
            {
                diffs.Add(path);
                return diffs;
            }

            var type = a.GetType();

            // プリミティブ型や string などはそのまま比較
            if (IsSimple(type))
            {
                if (!Equals(a, b))
                    diffs.Add(path);
                return diffs;
            }

            foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var valA = prop.GetValue(a);
                var valB = prop.GetValue(b);
                var currentPath = string.IsNullOrEmpty(path) ? prop.Name : $"{path}.{prop.Name}";

                if (IsSimple(prop.PropertyType))
                {
                    if (!Equals(valA, valB))
                        diffs.Add(currentPath);
                }
                else
                {
                    // ネストしたオブジェクトを再帰的に処理
                    diffs.AddRange(GetDifferences(valA, valB, currentPath));
                }
            }

            return diffs;
        }
        /// <summary>
        /// Types treated as leaf values; anything else, including collections and nested classes,
        /// is walked property by property.
        /// </summary>
        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime)
                || type == typeof(Guid);
        }
        private OneShotTimer? _autoReconnectTimer;          // 自動再接続までのタイマー
        public void StopAutoReconnectTimer() => _autoReconnectTimer?.Dispose();

        public void UpdateAutoReconnectTimer(EventHandler<int> handler)
        {
            // The earlier timer is disposed first, so a repeated call does not leave it alive
            // alongside the new one, and turning auto_reconnect off leaves no timer.
            _autoReconnectTimer?.Dispose();
            if (this.auto_reconnect == true)
            {
                _autoReconnectTimer = new OneShotTimer(TimeSpan.FromSeconds(this.auto_reconnect_interval_sec));
                _autoReconnectTimer.Elapsed += (s, e) =>
                {
                    // Passes this instance as sender and its no as the argument, so one handler
                    // can serve several CapInfo objects.
                    handler(this, no);
                };
            }
        }
    }
}
