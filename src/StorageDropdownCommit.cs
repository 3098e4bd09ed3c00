/*
 * Delays a dropdown choice by one frame before acting on it. Queue stores the latest index and
 * starts a coroutine only if none is waiting, so several calls in a frame commit just the last
 * value. After the frame, the commit is dropped if the dropdown is gone, non-interactable,
 * inactive or the index is out of range; otherwise it hides the list and invokes the callback.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    internal sealed class StorageDropdownCommit : MonoBehaviour
    {
        private Dropdown dropdown;
        private UnityAction<int> changed;
        private int pending;
        private bool queued;
        internal void Initialize(Dropdown value, UnityAction<int> callback) { dropdown = value; changed = callback; }
        /// <summary>
        /// Clears the waiting flag on disable, so a later Queue can start a fresh coroutine.
        /// </summary>
        private void OnDisable() { queued = false; }
        internal void Queue(int value)
        {
            pending = value;
            if (queued) return;
            queued = true;
            StartCoroutine(Commit());
        }
        private IEnumerator Commit()
        {
            yield return null;
            queued = false;
            if (!dropdown || !dropdown.interactable || !gameObject.activeInHierarchy ||
                pending < 0 || pending >= dropdown.options.Count) yield break;
            dropdown.Hide();
            if (changed != null) changed(pending);
        }
    }
}
