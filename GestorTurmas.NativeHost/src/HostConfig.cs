/*
 * Loads the host's JSON settings and checks them before use: Read caps the file at 16 KB, decodes
 * it as strict UTF-8, confirms the key set, maps the JSON onto the properties and then calls
 * Validate. Validate normalises the data folder and sets Address only once every check passes.
 * SameOrigin and FileRoute compare candidate URLs against that Address, so they need a successful
 * Validate first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class HostConfig {
    public string url { get; set; }
    public string userDataFolder { get; set; }
    public string title { get; set; }
    public string updateCloseToken { get; set; }
    /// <summary>
    /// Set by Validate from the checked url, and null until then.
    /// </summary>
    public Uri Address;

    public static HostConfig Read(string path) {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length > 16 * 1024) throw new InvalidDataException("Configuração muito extensa.");
        string json = new UTF8Encoding(false, true).GetString(bytes);
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 5 };
        Dictionary<string, object> parsed = serializer.Deserialize<Dictionary<string, object>>(json);
        // A first parse into a dictionary checks the key set: exactly url, title and
        // userDataFolder, with updateCloseToken as the only allowed fourth key, so any extra or
        // missing key is refused before the typed parse.
        bool hasUpdateToken = parsed != null && parsed.ContainsKey("updateCloseToken");
        if (parsed == null || (parsed.Count != 3 && (parsed.Count != 4 || !hasUpdateToken))
            || !parsed.ContainsKey("url") || !parsed.ContainsKey("title") || !parsed.ContainsKey("userDataFolder"))
            throw new InvalidDataException("Campos de configuração inesperados.");
        HostConfig value = serializer.Deserialize<HostConfig>(json);
        value.Validate();
        return value;
    }

    public void Validate() {
        Uri parsed;
        if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "http" || parsed.Host != "127.0.0.1"
            || parsed.Port < 1 || parsed.Port > 65535 || parsed.UserInfo.Length != 0 || parsed.AbsolutePath != "/"
            || parsed.Query.Length != 0 || !parsed.Fragment.StartsWith("#session=", StringComparison.Ordinal)
            || parsed.Fragment.Length < 30 || parsed.Fragment.Length > 512)
            throw new InvalidDataException("Endereço local inválido.");
        if (string.IsNullOrWhiteSpace(title) || title.Length > 100 || title.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0)
            throw new InvalidDataException("Título inválido.");
        // UNC paths starting with two slashes or backslashes, in any mix, are refused before
        // normalising, so the data folder stays on a rooted local path.
        if (string.IsNullOrWhiteSpace(userDataFolder) || userDataFolder.Replace('/', '\\').StartsWith(@"\\") || !Path.IsPathRooted(userDataFolder))
            throw new InvalidDataException("Pasta local inválida.");
        // Normalised only after the rooted and non-UNC checks, so the stored path is absolute.
        userDataFolder = Path.GetFullPath(userDataFolder);
        // An absent token stays null, and a present one must be exactly 64 lowercase hex
        // characters.
        if (updateCloseToken != null && (updateCloseToken.Length != 64 || !Regex.IsMatch(updateCloseToken, "\\A[a-f0-9]{64}\\z")))
            throw new InvalidDataException("Token de atualização inválido.");
        Address = parsed;
    }
    public bool SameOrigin(string value) {
        Uri parsed;
        // Only scheme, host and port must match, so any path, query or fragment on the same origin
        // passes.
        return Uri.TryCreate(value, UriKind.Absolute, out parsed) && parsed.Scheme == Address.Scheme && parsed.Host == Address.Host
            && parsed.Port == Address.Port && parsed.UserInfo.Length == 0;
    }
    public bool FileRoute(string value) {
        if (!SameOrigin(value)) return false;
        Uri parsed = new Uri(value);
        Guid id;
        // The prefix is 11 characters long, so everything after it must parse as a Guid, for
        // example /api/files/ followed by a 36-character dashed id.
        return parsed.Query.Length == 0 && parsed.Fragment.Length == 0 && parsed.AbsolutePath.StartsWith("/api/files/", StringComparison.Ordinal)
            && Guid.TryParse(parsed.AbsolutePath.Substring(11), out id);
    }
}
