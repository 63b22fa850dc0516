/*
 * Lets a Grid's columns be given as one attached list value, such as from a style or resource,
 * instead of as child elements. Each time the attached value changes, the change handler rebuilds
 * the grid's ColumnDefinitions from the new list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Controls
{
    public class GridHelper
    {
        public static readonly DependencyProperty ColumnDefinitionsProperty =
            DependencyProperty.RegisterAttached("ColumnDefinitions",
            typeof(ColumnDefinitionList), typeof(GridHelper),
            new PropertyMetadata(null, OnColumnDefinitionsChanged));

        static void OnColumnDefinitionsChanged(DependencyObject d,
                                               DependencyPropertyChangedEventArgs ev)
        {
            var grid = (Grid)d;
            var oldValue = (ColumnDefinitionList)ev.OldValue;
            var newValue = (ColumnDefinitionList)ev.NewValue;

            // Existing columns are removed first, so a new list fully replaces the old one and a
            // null value leaves the grid with no column definitions.
            grid.ColumnDefinitions.Clear();

            if (newValue != null)
            {
                foreach (var columnDef in newValue)
                {
                    // Only Width is copied into a new ColumnDefinition, so other settings on the
                    // listed definitions, such as MinWidth, are not carried over.
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = columnDef.Width
                    });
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

    public class ColumnDefinitionList : List<ColumnDefinition>
    {
    }
}
