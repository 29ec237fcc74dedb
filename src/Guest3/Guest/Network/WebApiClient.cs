/*
 * Talks to the central web server over HTTP with JSON bodies. LoginAsync posts the credentials and
 * parses a LoginResponse from the body whatever the status code. GetAvailablePcsAsync sends the
 * token as a bearer header and returns the PC list, or null when the status is not successful.
 * Both log and rethrow exceptions such as timeouts, network errors and malformed JSON. One
 * HttpClient, with a 10-second timeout, serves every request of the instance.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ZalmeTro.Guest.Network;

/// <summary>
/// HTTP client for communicating with central web server
/// Handles user authentication and PC list retrieval
/// </summary>
public class WebApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly JsonSerializerOptions _jsonOptions;

    public WebApiClient(string baseUrl)
    {
        _baseUrl = baseUrl;
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        
        // Case-insensitive matching lets camelCase JSON fields fill the PascalCase properties of
        // the response models.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// User login
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string userId, string password)
    {
        try
        {
            // Serialized with the property names as written, userId and password.
            var request = new { userId, password };
            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync($"{_baseUrl}/api/user/login", content);
            var responseJson = await response.Content.ReadAsStringAsync();
            
            Console.WriteLine($"[WebApiClient] Login response: {(int)response.StatusCode}");
            
            // Try to deserialize even on failure (server returns JSON with error info)
            return JsonSerializer.Deserialize<LoginResponse>(responseJson, _jsonOptions)!;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WebApiClient] Login failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Get available PCs for authenticated user
    /// </summary>
    public async Task<List<PcInfo>?> GetAvailablePcsAsync(string userId, string token)
    {
        try
        {
            // The header is set on the shared client, so it stays on later requests from this
            // instance until replaced.
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.GetAsync($"{_baseUrl}/api/user/pcs");
            var json = await response.Content.ReadAsStringAsync();
            
            // The whole response body is written to the console.
            Console.WriteLine($"[WebApiClient] PC list response: {json}");
            
            // Non-success status codes give null, not an exception.
            if (!response.IsSuccessStatusCode)
                return null;

            var result = JsonSerializer.Deserialize<PcListResponse>(json, _jsonOptions);
            // Null when the body lacks a pcList field.
            return result?.PcList;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WebApiClient] Get PC list failed: {ex.Message}");
            throw;
        }
    }

    public void Dispose()
    {
        // Disposing the client ends every request still using it.
        _httpClient?.Dispose();
    }
}

// Response models
public class LoginResponse
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    public string? UserId { get; set; }
    public string? Message { get; set; }
    public UserInfo? User { get; set; }
}

public class UserInfo
{
    public int Id { get; set; }
    public string? Email { get; set; }
    public string? Name { get; set; }
    public int TimeBalance { get; set; }
}

public class PcListResponse
{
    public bool Success { get; set; }
    public List<PcInfo>? PcList { get; set; }
    public string? Message { get; set; }
}

public class PcInfo
{
    public string? PcId { get; set; }
    public string? PcName { get; set; }
    public string? IpAddress { get; set; }
    /// <summary>
    /// Stays 0 when the JSON has no port field.
    /// </summary>
    public int Port { get; set; }
    public string? Status { get; set; }
    public string? Location { get; set; }
}
