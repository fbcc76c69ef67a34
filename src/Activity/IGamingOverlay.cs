/*
 * A disposable overlay whose Update takes optional text and returns a string.
 */
using System.Diagnostics;

namespace LanraRio.Activity;

public interface IGamingOverlay : IDisposable
{
    string Update(string? text);
}
