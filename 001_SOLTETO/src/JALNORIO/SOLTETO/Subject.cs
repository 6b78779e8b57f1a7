/*
 * Keeps a list of IObserver and sends each UI action, whether general, toggle or button, to every
 * registered observer in the order they were added. Subclasses raise these actions through the
 * protected NotifyObservers overloads.
 */
using System.Collections.Generic;
using JALNORIO.SOLTETO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class Subject : MonoBehaviour
    {
        public void AddObserver(IObserver observer)
        {
            // There is no duplicate check, so an observer added twice is notified twice, and
            // RemoveObserver takes out only its first occurrence.
            _observers.Add(observer);
        }
        public void RemoveObserver(IObserver observer)
        {
            _observers.Remove(observer);
        }
        protected void NotifyObservers(UIDefinition.UiGeneralAction action, object data = null)
        {
            _observers.ForEach(_observer => _observer.OnNotify(action, data));
        }
        protected void NotifyObservers(UIDefinition.UiToggleAction action, object data = null)
        {
            _observers.ForEach(_observer => _observer.OnNotify(action, data));
        }
        protected void NotifyObservers(UIDefinition.UiButtonAction action, object data = null)
        {
            _observers.ForEach(_observer => _observer.OnNotify(action, data));
        }
        private List<IObserver> _observers = new List<IObserver>();
    }
}
