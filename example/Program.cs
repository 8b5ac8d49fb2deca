using System.Text.Json;
using RC.Shared.Protocol;
using RC.Shared.Security;

// Host: stores the Argon2id hash of its access password and issues a challenge.
var storedHash = PasswordHashing.HashPassword("correct horse");
var challenge = ChallengeAuth.GenerateChallenge();
Console.WriteLine($"host: password hashed ({storedHash.Length} bytes), challenge {challenge}");

// Viewer: hashes the password the user typed and answers the challenge.
var response = ChallengeAuth.ComputeResponse(challenge, PasswordHashing.HashPassword("correct horse"));
Console.WriteLine($"viewer: response {response}");

// Host: verifies the answer.
Console.WriteLine($"host: response verified: {ChallengeAuth.VerifyResponse(challenge, response, storedHash)}");

// Viewer: sends one mouse move over the data channel.
var frame = JsonSerializer.Serialize(DataChannelEnvelope.Wrap(MessageType.MouseMove, new InputMouseMove(0.25, 0.75)));
Console.WriteLine($"viewer: sends {frame}");

// Host: unwraps it.
var envelope = JsonSerializer.Deserialize<DataChannelEnvelope>(frame)!;
var move = envelope.Unwrap<InputMouseMove>()!;
Console.WriteLine($"host: received {envelope.Type} to ({move.NormalizedX}, {move.NormalizedY})");
