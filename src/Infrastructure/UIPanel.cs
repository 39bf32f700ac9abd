using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Code.Infrastructure.UI
{
    /// <summary>
    /// A panel that is shown by Open and hidden by Close; panels with a transition override both.
    /// </summary>
    public class UIPanel : MonoBehaviour
    {
        public virtual UniTask Open(CancellationToken cts = default)
        {
            gameObject.SetActive(true);
            return UniTask.CompletedTask;
        }

        public virtual UniTask Close(CancellationToken cts = default)
        {
            gameObject.SetActive(false);
            return UniTask.CompletedTask;
        }
    }
}
