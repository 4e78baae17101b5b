/*
 * One HTTP session to a base URL with an optional basic-authentication header. Each request
 * records how it ended: whether anything answered, the status, and the outcome class, so callers
 * read Answered, Status, Outcome, Succeeded and NoAnswerReason after the call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support {
public enum HttpOutcome { NoAnswer, Succeeded, Refused, Failed }

public class SOLNOTECHttp : IDisposable {
	public Action<string> onConsole;
	public Action<string, Exception> onException;

	private readonly bool traceBodies;
	private readonly bool acceptAnyCertificate;
	private HttpClient client;
	private string emptyBody = string.Empty;

	/// <param name="traceBodies">Writes each answer's body to the console.</param>
	/// <param name="acceptAnyCertificate">Accepts the unit's own (self-signed) certificate over https.</param>
	public SOLNOTECHttp(bool traceBodies, bool acceptAnyCertificate) {
		this.traceBodies = traceBodies;
		this.acceptAnyCertificate = acceptAnyCertificate;
	}

	public bool Answered { get; private set; }
	public int Status { get; private set; }
	public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;
	public bool Succeeded => Outcome == HttpOutcome.Succeeded;
	public string NoAnswerReason { get; private set; } = string.Empty;

	/// <summary>Starts the session; a successful answer with no body reads as emptyBody.</summary>
	public void Link(string baseUrl, int seconds, string emptyBody) {
		onConsole?.Invoke("SOLNOTECHttp.Link " + baseUrl);
		client?.Dispose();
		var handler = new HttpClientHandler();
		if (acceptAnyCertificate)
			handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
		client = new HttpClient(handler) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
		this.emptyBody = emptyBody ?? string.Empty;
	}

	public void AddBasicAuthentication(string username, string password) {
		if (client == null)
			return;
		string token = Convert.ToBase64String(Encoding.UTF8.GetBytes((username ?? string.Empty) + ":" + (password ?? string.Empty)));
		client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
	}

	/// <summary>GET; tries up to attempts times while nothing answers. Null when nothing answered.</summary>
	public string getString(string path, int attempts) {
		string body = null;
		for (int i = 0; i < Math.Max(1, attempts); i++) {
			body = Send(() => new HttpRequestMessage(HttpMethod.Get, path.TrimStart('/')));
			if (Answered)
				break;
		}
		return body;
	}

	/// <summary>POST with the given content type and extra headers. Null when nothing answered.</summary>
	public string postString(string path, string contentType, Dictionary<string, string> headers, string body) {
		return Send(() => {
			var request = new HttpRequestMessage(HttpMethod.Post, path.TrimStart('/')) { Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType) };
			if (headers != null)
				foreach (var header in headers)
					request.Headers.TryAddWithoutValidation(header.Key, header.Value);
			return request;
		});
	}

	private string Send(Func<HttpRequestMessage> request) {
		Answered = false;
		Status = 0;
		Outcome = HttpOutcome.NoAnswer;
		NoAnswerReason = string.Empty;
		if (client == null) {
			NoAnswerReason = "not linked";
			return null;
		}
		try {
			using (var message = request())
			using (var response = client.Send(message)) {
				Answered = true;
				Status = (int) response.StatusCode;
				Outcome = response.IsSuccessStatusCode ? HttpOutcome.Succeeded : Status == 401 || Status == 403 ? HttpOutcome.Refused : HttpOutcome.Failed;
				string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				if (traceBodies)
					onConsole?.Invoke("SOLNOTECHttp " + message.RequestUri + " HTTP " + Status + " " + text);
				return text.Length == 0 && Succeeded ? emptyBody : text;
			}
		} catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException) {
			NoAnswerReason = e is OperationCanceledException ? "timed out" : e.InnerException?.Message ?? e.Message;
			onConsole?.Invoke("SOLNOTECHttp no answer: " + NoAnswerReason);
		} catch (Exception e) {
			NoAnswerReason = e.Message;
			onException?.Invoke("SOLNOTECHttp.Send", e);
		}
		return null;
	}

	public void Dispose() {
		client?.Dispose();
		client = null;
	}
}
}
