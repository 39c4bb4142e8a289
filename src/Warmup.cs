using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkinTrade
{
    /// <summary>
    /// Makes the icons of the local player's tradeable skins before the first trade, a few per
    /// frame, so the terminal opens with its pictures ready (the terminal itself only makes icons
    /// while it is open). Switches itself off once every icon is cached.
    /// </summary>
    internal sealed class Warmup : MonoBehaviour
    {
        private const int Budget = 2;
        private List<int> _pending;

        private void Update()
        {
            if (_pending == null)
            {
                if (!GameBridge.Ready) return;
                _pending = GameBridge.Unlocks.Where(GameBridge.IsTradeable).Distinct().ToList();
            }
            // TryGet queues the ids that are not cached yet; Process makes a few of them.
            _pending.RemoveAll(id => IconFactory.TryGet(id, out _));
            if (_pending.Count == 0) { enabled = false; return; }
            IconFactory.Process(Budget);
        }
    }
}
