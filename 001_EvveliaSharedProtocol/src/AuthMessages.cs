namespace Evvelia.Shared.Protocol;

// HTTP auth bodies (JSON), sent and read by AuthApi; not game messages.
public sealed record RegisterRequest(string Username, string Password);
public sealed record LoginRequest(string Username, string Password);
public sealed record LoginResponse(string Ticket, string GameHost, int GamePort);
public sealed record ErrorResponse(string Code, string Message);
