using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
    /// <summary>
    /// Представляет контейнер для <see cref="IDisposable"/> объектов с объединенным
    /// последовательным вызовом <see cref="IDisposable.Dispose"/>.
    /// </summary>
    /// <remarks>
    /// Механизм работы данного объекта идентичен принципам работы
    /// контссруктора/деструктора в объектно-ориентированном программировании.
    /// </remarks>
    public sealed class StackDisposable : IDisposable
    {
        /// <summary>
        /// A null value here is the only marker of the disposed state.
        /// </summary>
        private Stack<IDisposable> disposables = new Stack<IDisposable>();

        /// <summary>
        /// Возвращает значение указывающее, освобождены ли ресурсы объекта в данный момент.
        /// </summary>
        public bool IsDisposed
        {
            get { return (disposables == null); }
        }

        /// <summary>
        /// Добавляет диспозабл объект в контейнер.
        /// </summary>
        /// <param name="disposable">Диспозабл объект.</param>
        /// <exception cref="System.ObjectDisposedException">Объект уже был освобожден.</exception>
        public void Push(IDisposable disposable)
        {
            if (disposable == null)
            {
                throw new ArgumentNullException("disposable");
            }
            if (disposables == null)
            {
                throw new ObjectDisposedException("StackDisposable");
            }

            disposables.Push(disposable);
        }

        /// <summary>
        /// Выполняет освобождение всех объектов добавленных в объект контейнер ресурсов.
        /// </summary>
        public void Dispose()
        {
            if (disposables == null)
            {
                return;
            }

            // The field is cleared before any item is disposed, so a nested Dispose call returns
            // at once and a nested Push throws. If an item's Dispose throws, the items below it
            // are never disposed, yet the container already reports itself as disposed.
            var disposablesCopy = disposables;
            disposables = null;

            // The stack pops the most recently added item first, so teardown runs in the reverse
            // order of Push.
            while (disposablesCopy.Count > 0)
            {
                disposablesCopy.Pop()
                    .Dispose();
            }
        }
    }
}
