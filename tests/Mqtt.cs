/*
 * Plays the cloud's side of MQTT for tests: each MqttWatch runs one mosquitto_sub on a topic
 * filter and collects its output lines as (topic, payload) pairs, and Publish sends one QoS 1
 * message and waits for mosquitto_pub to exit. Replies picks collected payloads by JobId, and
 * Dispose kills the subscriber.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PCAgent.Tests
{
    /// <summary>
    /// The cloud's side of MQTT in the tests: mosquitto_pub publishes, mosquitto_sub collects what arrives on a
    /// topic at the broker stand-in.
    /// </summary>
    public sealed class MqttWatch : IDisposable
    {
        readonly Process sub;
        readonly List<(string topic, string payload)> messages = new List<(string, string)>();

        public MqttWatch(string topic)
        {
            sub = Process.Start(new ProcessStartInfo("mosquitto_sub", "-h localhost -p 443 -v -t '" + topic + "'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            sub.OutputDataReceived += (s, e) =>
            {
                // With -v each line is the topic, a space, then the payload; a null line or one
                // without a space after the first character is dropped.
                var space = e.Data?.IndexOf(' ') ?? -1;
                if (space > 0)
                {
                    // This handler runs off the test thread, so adding here and copying in
                    // Messages share one lock.
                    lock (messages) messages.Add((e.Data.Substring(0, space), e.Data.Substring(space + 1)));
                }
            };
            sub.BeginOutputReadLine();
        }

        public static void Publish(string topic, string payload)
        {
            using (var pub = Process.Start(new ProcessStartInfo("mosquitto_pub", "-h localhost -p 443 -q 1 -t '" + topic + "' -m '" + payload + "'") { UseShellExecute = false }))
            {
                pub.WaitForExit();
            }
        }

        public List<(string topic, string payload)> Messages
        {
            // A copy lets callers enumerate while more lines arrive.
            get { lock (messages) return messages.ToList(); }
        }

        /// <summary>The replies published for one job, in order, as JSON.</summary>
        public List<JObject> Replies(string jobId) =>
            Messages.Select(m => JObject.Parse(m.payload)).Where(r => (string)r["JobId"] == jobId).ToList();

        public void Dispose()
        {
            sub.Kill();
            sub.Dispose();
        }
    }
}
