/*
 * Declares an empty internal class whose constructor does nothing.
 */
using System.Windows;
using MelriDor.Localization;

namespace MelriDor
{
    internal class DefineClass
    {
        public DefineClass()
        {

        }
    }
}
