/*
 * Adds an attached property that sets a Grid's columns from one ColumnDefinitionList value, for
 * example inside a style. On each change the grid's columns are cleared and rebuilt from the list,
 * copying only each entry's Width; a null value leaves the grid with no column definitions.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Controls
{
    public class GridHelper
    {
        public static readonly DependencyProperty ColumnDefinitionsProperty =
            DependencyProperty.RegisterAttached("ColumnDefinitions", typeof(ColumnDefinitionList), typeof(GridHelper),
                new PropertyMetadata(null, OnColumnDefinitionsChanged));

        private static void OnColumnDefinitionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs ev)
        {
            // The cast throws InvalidCastException if the property is set on anything other than a
            // Grid.
            var element = (Grid)d;
            ColumnDefinitionList oldVal = (ColumnDefinitionList)ev.OldValue;
            ColumnDefinitionList newVal = (ColumnDefinitionList)ev.NewValue;

            element.ColumnDefinitions.Clear();

            if (newVal != null)
            {
                foreach (var colDef in newVal)
                {
                    // New definitions are built because a ColumnDefinition can belong to only one
                    // grid, so one list can be shared by many grids.
                    element.ColumnDefinitions.Add(new ColumnDefinition { Width = colDef.Width });
                }
            }
        }

        public static void SetColumnDefinitions(Grid element, ColumnDefinitionList value)
        {
            element.SetValue(ColumnDefinitionsProperty, value);
        }

        public static ColumnDefinitionList GetColumnDefinitions(Grid element)
        {
            return (ColumnDefinitionList)element.GetValue(ColumnDefinitionsProperty);
        }
    }

    /// <summary>
    /// A concrete, non-generic list type so XAML can create it as a property value.
    /// </summary>
    public class ColumnDefinitionList : List<ColumnDefinition>
    {
    }
}
