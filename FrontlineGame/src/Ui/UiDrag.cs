using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Перетаскивание окна мышью за его заголовок: каждый кадр цель сдвигается на
    /// дельту указателя. Дельта экранная (пиксели), RectTransform живёт в логических
    /// координатах canvas — делим на UiScale.Current, иначе окно двигалось бы
    /// быстрее курсора.
    /// </summary>
    public sealed class UiDrag : MonoBehaviour, IDragHandler
    {
        public RectTransform Target;
        public Action AfterDrag;

        public void OnDrag(PointerEventData e)
        {
            // Fires on every drag event, not only at drag end, so the callback must be cheap
            // enough to run once per pointer move.
            Target.anchoredPosition += e.delta / UiScale.Current;
            AfterDrag?.Invoke();
        }
    }
}
