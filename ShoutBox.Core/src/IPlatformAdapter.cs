/*
 * Base contract for platform adapters: disposable, exposing a shout box name.
 */
using System;

namespace ShoutBox.Core
{
    public interface IPlatformAdapter : IDisposable
    {
        String ShoutBoxName { get; }
    }
}
