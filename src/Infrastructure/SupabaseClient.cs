/*
 * HTTP access to the Supabase backend: PostgREST tables under /rest/v1 and object storage under
 * /storage/v1, called with WebClient as TwitchAuth does. Every call sends the session's bearer
 * token when one is held, returns the response body (or a count) and null (or 0) on failure, and
 * keeps the failure's message in LastError for the caller to report. Callers build their own
 * URLs and JSON bodies; string values go through EscapeJsonPublic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WorldOfRim.Infrastructure
{
    public static class SupabaseClient
    {
        public const string SupabaseUrl = "https://your-project.supabase.example";

        /// <summary>Storage bucket that TextureExtractor's paths are written under.</summary>
        private const string TextureBucket = "textures";

        /// <summary>Session token from the sign-in backend, sent as the bearer token; null when signed out.</summary>
        public static string SupabaseToken;
        public static string SupabaseRefreshToken;

        /// <summary>Message of the last failed call; cleared when a call starts.</summary>
        public static string LastError;

        public static string Get(string url, bool useServiceKey)
        {
            return Send("GET", url, null, null, useServiceKey);
        }

        public static string Patch(string url, string body, bool useServiceKey)
        {
            return Send("PATCH", url, body, null, useServiceKey);
        }

        /// <summary>prefer is sent as the Prefer header when not null.</summary>
        public static string Post(string url, string body, string prefer, bool useServiceKey)
        {
            return Send("POST", url, body, prefer, useServiceKey);
        }

        /// <summary>Posts one row, merging it into a row with the same primary key.</summary>
        public static string Upsert(string url, string body)
        {
            return Send("POST", url, body, "resolution=merge-duplicates", false);
        }

        /// <summary>
        /// Upserts rows (each a JSON object) into table on the onConflict columns in one request.
        /// Returns the number of rows written, 0 when the request failed.
        /// </summary>
        public static int UpsertBatch(string table, string onConflict, List<string> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            string url = SupabaseUrl + "/rest/v1/" + table + "?on_conflict=" + Uri.EscapeDataString(onConflict);
            string body = "[" + string.Join(",", rows) + "]";
            string result = Send("POST", url, body, "resolution=merge-duplicates,return=representation", false);
            if (result == null) return 0;
            return JsonParser.SplitObjects(result).Length;
        }

        /// <summary>The mods table id for name, inserting the row when it is missing; -1 on failure.</summary>
        public static long GetOrCreateMod(string name)
        {
            string found = Get(SupabaseUrl + "/rest/v1/mods?select=id&name=eq." + Uri.EscapeDataString(name), false);
            if (found == null) return -1;
            string row = JsonParser.ExtractFirstObject(found);
            if (row == null)
            {
                string created = Post(SupabaseUrl + "/rest/v1/mods", "{\"name\":\"" + EscapeJsonPublic(name) + "\"}", "return=representation", false);
                row = created == null ? null : JsonParser.ExtractFirstObject(created);
            }
            long id;
            if (row != null && long.TryParse(JsonParser.ExtractNumber(row, "id"), out id)) return id;
            if (row != null) LastError = "no id in mods row for " + name;
            return -1;
        }

        /// <summary>Storage paths already recorded in the textures table for these mods; empty on failure.</summary>
        public static HashSet<string> FetchExistingTexturePaths(HashSet<long> modIds)
        {
            var paths = new HashSet<string>();
            if (modIds == null || modIds.Count == 0) return paths;
            string url = SupabaseUrl + "/rest/v1/textures?select=storage_path&mod_id=in.(" + Uri.EscapeDataString(string.Join(",", modIds)) + ")";
            string json = Get(url, false);
            if (json == null) return paths;
            foreach (string obj in JsonParser.SplitObjects(json))
            {
                string path = JsonParser.ExtractString(obj, "storage_path");
                if (path != null) paths.Add(path);
            }
            return paths;
        }

        /// <summary>Inserts one textures row per record, paths[i] belonging to batch[i]. Returns the rows written.</summary>
        public static int InsertTextureBatch(List<TextureData> batch, List<string> paths)
        {
            var rows = new List<string>(batch.Count);
            for (int i = 0; i < batch.Count; i++)
            {
                TextureData t = batch[i];
                rows.Add("{\"mod_id\":" + t.ModId
                    + ",\"def_name\":\"" + EscapeJsonPublic(t.DefName) + "\""
                    + ",\"category\":\"" + EscapeJsonPublic(t.Category) + "\""
                    + ",\"direction\":" + (t.Direction == null ? "null" : "\"" + EscapeJsonPublic(t.Direction) + "\"")
                    + ",\"storage_path\":\"" + EscapeJsonPublic(paths[i]) + "\""
                    + ",\"width\":" + t.OriginalWidth + ",\"height\":" + t.OriginalHeight + "}");
            }
            return UpsertBatch("textures", "storage_path", rows);
        }

        /// <summary>Uploads a PNG to the textures bucket at path, replacing what is there.</summary>
        public static bool UploadToStorage(string path, byte[] pngBytes)
        {
            string escaped = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            return Request(client =>
            {
                client.Headers[HttpRequestHeader.ContentType] = "image/png";
                client.Headers["x-upsert"] = "true";
                client.UploadData(SupabaseUrl + "/storage/v1/object/" + TextureBucket + "/" + escaped, "POST", pngBytes);
                return "";
            }) != null;
        }

        /// <summary>Escapes text for the inside of a JSON string literal; null gives "".</summary>
        public static string EscapeJsonPublic(string value)
        {
            if (value == null) return "";
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The client holds no separate service key, so useServiceKey calls send the same session
        /// token as the others.
        /// </summary>
        private static string Send(string method, string url, string body, string prefer, bool useServiceKey)
        {
            return Request(client =>
            {
                client.Encoding = Encoding.UTF8;
                if (prefer != null) client.Headers["Prefer"] = prefer;
                if (method == "GET") return client.DownloadString(url);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(url, method, body ?? "");
            });
        }

        /// <summary>
        /// Runs call on a client that carries the bearer token; returns its result, or null with
        /// LastError set when it throws.
        /// </summary>
        private static string Request(Func<WebClient, string> call)
        {
            LastError = null;
            try
            {
                using (var client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(SupabaseToken))
                        client.Headers["Authorization"] = "Bearer " + SupabaseToken;
                    return call(client);
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return null;
            }
        }

        /// <summary>The HTTP status and body of a refused request, else the exception's message.</summary>
        private static string Describe(Exception ex)
        {
            var response = (ex as WebException)?.Response as HttpWebResponse;
            if (response == null) return ex.Message;
            using (var reader = new StreamReader(response.GetResponseStream()))
                return (int)response.StatusCode + ": " + reader.ReadToEnd();
        }
    }
}
