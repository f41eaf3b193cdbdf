// Stand-in for the modding library's hook plumbing behind the generated On.* classes: a method's hooks run in
// the order they were added, the first outermost, each orig calling the next and the last the method's body.
using System;
using System.Collections.Generic;

namespace On
{
    internal static partial class HookChain
    {
        public static TOrig Build<THook, TOrig>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap)
        {
            var chain = body;
            for (int i = hooks.Count - 1; i >= 0; i--) chain = wrap(hooks[i], chain);
            return chain;
        }

        // The same for hooks kept in a multicast delegate: its invocation list is the order they were added.
        public static TOrig Build<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            var chain = body;
            var list = hooks?.GetInvocationList() ?? new Delegate[0];
            for (int i = list.Length - 1; i >= 0; i--) chain = wrap((THook)list[i], chain);
            return chain;
        }
    }
}
