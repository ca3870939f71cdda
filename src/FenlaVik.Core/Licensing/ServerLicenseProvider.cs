/*
 * Checks a license key against a server over HTTP and charges one credit per converted file.
 * Validation is lazy: the first call to IsValid, RemainingCredits or FileType posts the key once
 * and caches the answer. SetKey clears that cache. Every call blocks on .Result, and each request
 * times out after 10 seconds. CanProcess must run before ConsumeCredit, because ConsumeCredit
 * relies on _remaining having been filled by validation.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace FenlaVik.Core.Licensing;

public class ServerLicenseProvider : ILicenseProvider
{
    private readonly string _serverUrl;
    private readonly HttpClient _http;
    private string? _licenseKey;
    private string? _fileType;
    private int _remaining;
    private bool _validated;
    private int _offlineConversions;
    /// <summary>
    /// A conversion counted while the server is unreachable is added to the next request, up to
    /// this many in a row.
    /// </summary>
    private const int MaxOfflineConversions = 1;

    public ServerLicenseProvider(string serverUrl, string licenseKey)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _licenseKey = licenseKey;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public string? LicenseKey => _licenseKey;

    /// <summary>
    /// Clears the cached answer so that the next property access validates the new key.
    /// </summary>
    public void SetKey(string key)
    {
        _licenseKey = key;
        _validated = false;
        _remaining = 0;
        _fileType = null;
    }

    public bool IsValid()
    {
        if (string.IsNullOrEmpty(_licenseKey)) return false;
        EnsureValidated();
        // A key the server rejected, or that could not be checked, leaves _validated false.
        // Because EnsureValidated retries on every call, each such access makes another request.
        return _validated && _remaining > 0;
    }

    public int RemainingCredits
    {
        get
        {
            if (string.IsNullOrEmpty(_licenseKey)) return 0;
            EnsureValidated();
            return _remaining;
        }
    }

    public string? FileType
    {
        get
        {
            if (string.IsNullOrEmpty(_licenseKey)) return null;
            EnsureValidated();
            return _fileType;
        }
    }

    public bool CanProcess(string filePath)
    {
        if (!IsValid()) return false;
        var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        // A license for "xls" covers .xls, .xlsx and .xlsm, and one for "mdb" covers .mdb, .accdb
        // and .accdr. Any other file type must match the extension exactly, without the dot and in
        // lower case.
        return _fileType == ext
            || (_fileType == "xls" && (ext == "xls" || ext == "xlsx" || ext == "xlsm"))
            || (_fileType == "mdb" && (ext == "mdb" || ext == "accdb" || ext == "accdr"));
    }

    public void ConsumeCredit()
    {
        // _remaining is 0 until validation succeeds, so calling this before any validating access
        // always throws.
        if (string.IsNullOrEmpty(_licenseKey) || _remaining <= 0)
            throw new InvalidOperationException("No remaining credits.");

        try
        {
            // "files" adds the conversions counted offline, so after one offline conversion it
            // sends 2. On success the server's remaining count replaces the local count, and the
            // offline counter resets.
            var response = _http.PostAsJsonAsync(_serverUrl + "/api/license/consume",
                new { licenseKey = _licenseKey, files = 1 + _offlineConversions }).Result;
            var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
            if (doc.RootElement.TryGetProperty("success", out var success) && success.GetBoolean())
            {
                _remaining = doc.RootElement.GetProperty("remaining").GetInt32();
                _offlineConversions = 0;
            }
            else
            {
                throw new InvalidOperationException(
                    doc.RootElement.TryGetProperty("reason", out var reason)
                        ? reason.GetString() ?? "Credit consumption failed."
                        : "Credit consumption failed.");
            }
        }
        catch (HttpRequestException) when (_offlineConversions < MaxOfflineConversions)
        {
            _offlineConversions++;
            _remaining--;
        }
        catch (TaskCanceledException) when (_offlineConversions < MaxOfflineConversions)
        {
            _offlineConversions++;
            _remaining--;
        }
    }

    public bool FeatureEnabled(string featureName) => IsValid();

    private void EnsureValidated()
    {
        // Failed requests and bad responses are swallowed, so the key stays unvalidated and is
        // tried again on the next call.
        if (_validated || string.IsNullOrEmpty(_licenseKey)) return;
        try
        {
            var response = _http.PostAsJsonAsync(_serverUrl + "/api/license/validate",
                new { licenseKey = _licenseKey }).Result;
            var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
            if (doc.RootElement.TryGetProperty("valid", out var v) && v.GetBoolean())
            {
                _validated = true;
                _remaining = doc.RootElement.GetProperty("remaining").GetInt32();
                _fileType = doc.RootElement.GetProperty("fileType").GetString();
            }
        }
        catch { }
    }
}
