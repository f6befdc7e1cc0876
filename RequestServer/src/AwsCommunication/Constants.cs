/*
 * Holds fixed settings for the messaging layer: JSON key names, a default connection settings
 * document, request and retry limits, and format patterns. The patterns locate a key's value
 * inside that document as plain text.
 */
namespace RequestServer.AwsCommunication
{
    public static class Constants
    {
        // Communication Info
        public static class CommInfo
        {
            /// <summary>
            /// Each key appears verbatim in DEFAULT_AWS. For example, COMM_TIMEOUT locates 20000
            /// and RECONNECT_MAXINTERVAL locates 128.
            /// </summary>
            public const string ENDPOINT                    = "endpoint";
            public const string PROXY_NAME                  = "proxy";
            public const string PROXY_PORT                  = "proxy_port";
            public const string PROXY_ID                    = "proxy_user_name";
            public const string PROXY_PW                    = "proxy_password";
            public const string COMM_TIMEOUT                = "mqtt_command_timeout_msecs";
            public const string RECONNECT_MAXINTERVAL       = "maximum_reconnect_interval_secs";

            public const string DEFAULT_AWS =
@"{
  ""endpoint"": """",
  ""mqtt_port"": 443,
  ""proxy"": """",
  ""proxy_port"": 0,
  ""proxy_user_name"": """",
  ""proxy_password"": """",
  ""https_port"": 443,
  ""greengrass_discovery_port"": 8443,
  ""root_ca_relative_path"": """",
  ""device_certificate_relative_path"": """",
  ""device_private_key_relative_path"": """",
  ""tls_handshake_timeout_msecs"": 60000,
  ""tls_read_timeout_msecs"": 2000,
  ""tls_write_timeout_msecs"": 2000,
  ""aws_region"": """",
  ""aws_access_key_id"": """",
  ""aws_secret_access_key"": """",
  ""aws_session_token"": """",
  ""client_id"": """",
  ""thing_name"": """",
  ""is_clean_session"": true,
  ""mqtt_command_timeout_msecs"": 20000,
  ""keepalive_interval_secs"": 290,
  ""minimum_reconnect_interval_secs"": 1,
  ""maximum_reconnect_interval_secs"": 128,
  ""maximum_acks_to_wait_for"": 32,
  ""action_processing_rate_hz"": 5,
  ""maximum_outgoing_action_queue_length"": 32,
  ""discover_action_timeout_msecs"": 300000
}";
            // CommOption
            public const int   REQUEST_MAX                  = 20;
            public const int   RETRY_COUNT                  = 5;
        }

        public static class StrPattern
        {
            /// <summary>
            /// string.Format with "proxy_port" gives "\"proxy_port\": ", which is the key exactly
            /// as DEFAULT_AWS writes it, including the colon and one space.
            /// </summary>
            public const string ITEMNAME        = "\"{0}\": ";
            /// <summary>
            /// Formatted with a key, the lookbehind needs the quoted key plus a colon, and the lazy
            /// body stops before the first comma or newline. The match therefore keeps the leading
            /// space, as in " 443" for mqtt_port.
            /// </summary>
            public const string REPLACE_STRING  = @"(?<=""{0}"":).+?(?=,|\n)";
        }
    }
}
