/*
 * Holds any delegate and calls it with no arguments through reflection, returning its result as an
 * object.
 */
using System;

namespace App.Caching
{
    class DelegateInvoker
    {
        Delegate function;
        public DelegateInvoker(Delegate function)
        {
            this.function = function;
        }

        public object Invoke()
        {
            return function.DynamicInvoke();
        }
    }
}
