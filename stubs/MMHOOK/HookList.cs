// Stand-in for MMHOOK's generated On. hooks. Each hooked method of the stand-in game runs the
// hooks subscribed to it in a chain around its plain body (orig): the last one added runs
// outermost and decides whether, and with what, the next one runs.
using System;
using System.Collections.Generic;

namespace On
{
    internal abstract class HookList
    {
        private static readonly List<HookList> all = new List<HookList>();

        protected HookList()
        {
            all.Add(this);
        }

        // Drops every subscribed hook, for a host that starts the game afresh.
        internal static void ClearAll() => all.ForEach(list => list.Clear());

        protected abstract void Clear();
    }

    internal sealed class HookList<THook> : HookList where THook : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();

        protected override void Clear() => hooks.Clear();

        public void Add(THook hook) => hooks.Add(hook);

        public void Remove(THook hook) => hooks.Remove(hook);

        public TOrig Chain<TOrig>(TOrig orig, Func<THook, TOrig, TOrig> wrap)
        {
            TOrig chained = orig;
            foreach (THook hook in hooks)
            {
                chained = wrap(hook, chained);
            }
            return chained;
        }
    }
}
