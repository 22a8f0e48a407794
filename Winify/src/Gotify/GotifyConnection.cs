/*
 * Turns GET requests to one Gotify server into typed calls. Every method passes a relative path to
 * GetAsync, which joins it to the server URL, sends the basic-auth header set at construction and
 * deserializes the JSON. Error statuses and exceptions become null there, but the caller's own
 * cancellation is rethrown. Message paging feeds each reply's paging.since into the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Winify.Servers;

namespace Winify.Gotify
{
  /// <summary>
  /// Reads applications and past messages from one Gotify server over HTTP, logging in with the
  /// server's user name and password. Failures are logged; the single-item calls then return null
  /// and the enumerations end.
  /// </summary>
  public class GotifyConnection
  {
    /// <summary>
    /// Credentials are fixed into this client's headers once, so later changes to the Server's user
    /// name or password are not seen; the URL, by contrast, is read anew on each request.
    /// </summary>
    readonly HttpClient _httpClient = new HttpClient();

    public GotifyConnection(Server server)
    {
      Server = server;
      _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{server.Username}:{server.Password}")));
    }

    public Server Server { get; }

    async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
      var url = $"{Server.Url?.TrimEnd('/')}/{path}";
      try
      {
        using (var response = await _httpClient.GetAsync(url, cancellationToken))
        {
          // Read before the status check so that an error body can be logged.
          var body = await response.Content.ReadAsStringAsync();
          if (!response.IsSuccessStatusCode)
          {
            Log.Error("Server " + Server.Name + " answered " + (int) response.StatusCode + " to " + url + ": " + body);
            return null;
          }

          return JsonConvert.DeserializeObject<T>(body);
        }
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        // Only the caller's cancellation escapes; an HttpClient timeout leaves the token unset and
        // is logged below instead.
        throw;
      }
      catch (Exception e)
      {
        Log.Error(e, "Exception thrown while retrieving " + url + " from server " + Server.Name);
        return null;
      }
    }

    public async IAsyncEnumerable<GotifyApplication> RetrieveGotifyApplications(
      [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      // A failed listing counts as no applications, so the sequence is empty, never null.
      foreach (var application in await GetAsync<GotifyApplication[]>("application", cancellationToken) ??
                                  Array.Empty<GotifyApplication>())
      {
        yield return application;
      }
    }

    public async Task<GotifyApplication> RetrieveGotifyApplication(int id, CancellationToken cancellationToken)
    {
      var applications = await GetAsync<GotifyApplication[]>("application", cancellationToken);
      // The full list is fetched and searched here; an unknown id and a failed request both give
      // null.
      return applications?.FirstOrDefault(application => application.Id == id);
    }

    public Task<GotifyApplication> RetrieveGotifyApplication(GotifyApplication gotifyApplication,
      CancellationToken cancellationToken) => RetrieveGotifyApplication(gotifyApplication.Id, cancellationToken);

    /// <summary>
    /// Newest first, following the server's paging until no older page remains.
    /// </summary>
    public async IAsyncEnumerable<GotifyMessageIncoming> RetrieveGotifyApplicationMessages(int appId,
      [EnumeratorCancellation] CancellationToken cancellationToken, int limit = 100, int since = 0)
    {
      while (true)
      {
        var query = await GetAsync<GotifyMessageQuery>($"application/{appId}/message?limit={limit}&since={since}",
          cancellationToken);
        if (query?.Messages == null)
        {
          yield break;
        }

        foreach (var message in query.Messages)
        {
          yield return message;
        }

        if (string.IsNullOrEmpty(query.Paging?.Next))
        {
          yield break;
        }

        // For example, limit 1 over messages 6, 3, 1: since 0 gives [6], since 6 gives [3], and
        // since 3 gives [1] with no next link.
        since = query.Paging.Since;
      }
    }

    /// <summary>
    /// Asks for the newest message at or below the id; null when that is not the message.
    /// </summary>
    public async Task<GotifyMessageIncoming> RetrieveGotifyApplicationMessage(int appId, int messageId,
      CancellationToken cancellationToken)
    {
      // since excludes its own id, so messageId + 1 returns the newest message with an id at most
      // messageId. Asking app 1 (6, 3, 1) for 2 gets 1, which the id check rejects.
      var query = await GetAsync<GotifyMessageQuery>($"application/{appId}/message?limit=1&since={messageId + 1}",
        cancellationToken);
      return query?.Messages?.FirstOrDefault(message => message.Id == messageId);
    }
  }
}
