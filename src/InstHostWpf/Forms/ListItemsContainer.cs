/*
 * Wraps one list row built from a prepared layout: an install or update row for a product, or a
 * license row. Each constructor takes the layout's MainGrid, zeroes its margin, copies its height
 * to this control, fills the text labels and makes the grid this control's content. The labels
 * found along the way are kept so that SetColor can recolor the whole row when the list selection
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InstInterface;
using SupportLib;

namespace InstHostWpf.Forms
{
    public class ListItemsContainer : UserControl
    {
        /// <summary>
        /// Layout root taken from the chosen template; it becomes Content and is the tree scanned
        /// for labels.
        /// </summary>
        private Grid grid;

        public ItemType Type { get; }

        public ProductDescription Product { get; }

        public SaleHardwareAccessibility License { get; }

        public HardwareDescription Hardware { get; }

        /// <summary>
        /// Labels that sit directly in grid or directly inside one of its StackPanels; labels
        /// nested deeper are not collected and keep their color.
        /// </summary>
        private List<Label> labels;

        /// <summary>
        /// Brushes for the path label, read from the update template's resources; only the Update
        /// branch sets them.
        /// </summary>
        private Brush normal;
        private Brush selected;

        /// <summary>
        /// Only Install and Update pick a template, so grid is set only for those two types;
        /// newVersion appears only in the Update row's text, and install rows ignore it.
        /// </summary>
        public ListItemsContainer(ItemType type, ProductDescription product, string newVersion = "1.0.0.0")
        {
            labels = new List<Label>();
            this.Type = type;
            Product = product;
            if (Type == ItemType.Install)
            {
                InstallGrid tempGrid = new InstallGrid();
                tempGrid.MainGrid.Margin = new Thickness(0);
                Height = tempGrid.MainGrid.Height;
                tempGrid.ProductName.Content = this.Product.Name + " (" + this.Product.Locale + ", версия " + this.Product.Version + ")";
                grid = tempGrid.MainGrid;
            }
            if (Type == ItemType.Update)
            {
                InstHostWpf.Containers.UpdateControl tempGrid = new InstHostWpf.Containers.UpdateControl();
                normal = tempGrid.Resources["NormalColor"] as Brush;
                selected = tempGrid.Resources["SelectedColor"] as Brush;
                tempGrid.MainGrid.Margin = new Thickness(0);
                Height = tempGrid.MainGrid.Height;
                tempGrid.ProductName.Content = String.Format("{0} ({1}, версия {2}) до версии {3}",
                    this.Product.Name,
                    this.Product.Locale,
                    this.Product.Version,
                    newVersion);
                tempGrid.ProductPath.Content = product.InstallDir;
                grid = tempGrid.MainGrid;
            }

            // Scans one level of children plus one level inside each StackPanel, collecting labels
            // for later recoloring.
            foreach (var child in grid.Children)
            {
                if (child is Label lab)
                {
                    labels.Add(lab);
                }

                if (child is StackPanel sp)
                {
                    foreach (var child1 in sp.Children)
                    {
                        if (child1 is Label lab1)
                        {
                            labels.Add(lab1);
                        }
                    }
                }
            }

            Content = grid;
        }

        /// <summary>
        /// License rows carry no product, so Product stays null; the license's ToString text is the
        /// only label filled.
        /// </summary>
        public ListItemsContainer(SaleHardwareAccessibility license)
        {
            labels = new List<Label>();
            this.Type = ItemType.License;
            License = license;
            Containers.LicenseGrid tempGrid = new Containers.LicenseGrid();
            tempGrid.MainGrid.Margin = new Thickness(0);
            Height = tempGrid.MainGrid.Height;
            tempGrid.LicenseLabel.Content = license.ToString();
            grid = tempGrid.MainGrid;
            foreach (var child in grid.Children)
            {
                if (child is Label lab)
                {
                    labels.Add(lab);
                }

                if (child is StackPanel sp)
                {
                    foreach (var child1 in sp.Children)
                    {
                        if (child1 is Label lab1)
                        {
                            labels.Add(lab1);
                        }
                    }
                }
            }

            Content = grid;
        }

        /// <summary>
        /// The passed brush goes to each collected label except the one named ProductPath, which
        /// switches between the template's selected and normal brushes according to the selection
        /// flag.
        /// </summary>
        public void SetColor(Brush brush, bool selection)
        {
            foreach (var label in labels)
            {
                if (label.Name == "ProductPath")
                {
                    if (selection)
                    {
                        label.Foreground = selected;
                    }
                    else
                    {
                        label.Foreground = normal;
                    }
                    continue;
                }
                label.Foreground = brush;
            }
        }
    }
}
