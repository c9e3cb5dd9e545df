/*
 * Contract for named extension objects that can also be saved, cloned and initialized.
 */
using System;

namespace Solvelin.Ace
{
    public interface IAceExtension : IMziObject, ISaveable, ICloneable
    {
        void Initialize();
        string Name { get; }
    }
}
