using System;
using System.Text;

/// <summary>The customer portal the server publishes to; the API key is protected for this machine.</summary>
public class PortalState { public string Url, ApiKey; }
public class PortalLinkState { public string Tenant, Service, Token; public DateTime ExpiresUtc; }

/// <summary>Sends one portal message as JSON with the portal's API key.</summary>
public static class PortalPublisher
{
    public static void Publish(string url, string apiKey, string json)
    {
        using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) })
        {
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url) { Content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Api-Key", apiKey);
            var response = http.SendAsync(request).Result;
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Müşteri portalı isteği reddetti: " + (int)response.StatusCode);
        }
    }
}
