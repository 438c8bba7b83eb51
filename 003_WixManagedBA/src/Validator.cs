using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Checks the elements shown in a window; only the current page is in the visual tree.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// False while the element or any element below it has a validation error.
        /// </summary>
        public static bool Validate(DependencyObject element)
        {
            if (Validation.GetHasError(element))
            {
                return false;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                if (!Validate(VisualTreeHelper.GetChild(element, i)))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
