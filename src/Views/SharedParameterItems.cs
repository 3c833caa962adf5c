/*
 * Defines bindable row models for a WPF view. SharedParameterItem holds one parameter's
 * classification, line-item cost and family/type data. ExpandableSharedParameterItem adds a
 * collection of AssemblyComponentItem children that can be shown under it, and ParameterGroupItem
 * backs one dropdown entry. Each setter raises PropertyChanged so bound controls refresh. Setters
 * that feed the computed DisplayLineItemName (LineItemName, Unit, UnitCost) also raise a
 * notification for it, because it has no setter of its own that could.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.Collections.ObjectModel;

namespace BelveTia.Views
{
   /// <summary>
   /// Most setters here notify on every assignment, even when the value is unchanged;
   /// IsUserAssigned is the exception and notifies only on a real change.
   /// </summary>
   public class SharedParameterItem : INotifyPropertyChanged
   {
      private bool _isUserAssigned = false;
      private string _masterFormat;
      private string _masterFormatName;
      private string _familyName;
      private string _typeName;
      private string _description;
      private string _material;   
      private string _category;
      private string _lineItem;
      private string _lineItemName;   
      private string _unit;
      /// <summary>
      /// Null means no cost is known, and DisplayLineItemName then leaves out the cost part.
      /// </summary>
      private double? _unitCost;
      private double? _confidence;      
      public string MasterFormat 
      { 
         get => _masterFormat; 
         set 
         { 
            _masterFormat = value; 
            OnPropertyChanged(nameof(MasterFormat)); 
         }
      }

      private void OverlayBlocker_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
      {
         // Always handle to prevent scroll
         e.Handled = true;
      }

      public string MasterFormatName 
      { 
         get => _masterFormatName; 
         set 
         { 
            _masterFormatName = value; 
            OnPropertyChanged(nameof(MasterFormatName)); 
         }
      }

      public string Category 
      { 
         get => _category; 
         set 
         { 
            _category = value; 
            OnPropertyChanged(nameof(Category)); 
         }
      }

      public string LineItem 
      { 
         get => _lineItem; 
         set 
         { 
            _lineItem = value; 
            OnPropertyChanged(nameof(LineItem)); 
         }
      }

      public string LineItemName 
      { 
         get => _lineItemName; 
         set 
         { 
            _lineItemName = value; 
            OnPropertyChanged(nameof(LineItemName));
            // DisplayLineItemName is built from this value, so bindings to it must be told to
            // re-read it too.
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }

      public string Unit 
      { 
         get => _unit; 
         set 
         { 
            _unit = value; 
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }
      
      public double? UnitCost 
      { 
         get => _unitCost; 
         set 
         { 
            _unitCost = value; 
            OnPropertyChanged(nameof(UnitCost));
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }

      public bool IsUserAssigned
      {
         get => _isUserAssigned;
         set
         {
            // The equality check suppresses redundant notifications, so assigning the current
            // value does not trigger bound handlers.
            if (_isUserAssigned != value)
            {
               _isUserAssigned = value;
               OnPropertyChanged(nameof(IsUserAssigned));
            }
         }
      }

      public double? Confidence
      {
         get => _confidence;
         set
         {
            _confidence = value;
            OnPropertyChanged(nameof(Confidence));
         }
      }

      // Display friendly line item + cost in parentheses, e.g. "($9.6/SF) Concrete Slabs"
      public string DisplayLineItemName
      {
         // Example: LineItemName "Concrete Slabs", Unit " SF ", UnitCost 9.6 gives "($9.6/SF)
         // Concrete Slabs"; with UnitCost 3.456 the cost part becomes "$3.46".
         get
         {
            // A null name becomes empty, so the result is never null.
            var name = LineItemName ?? string.Empty;
            // A unit that is blank or whitespace-only counts as absent; otherwise its surrounding
            // spaces are trimmed off.
            var unitPart = string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim();
            string costPart = null;
            if (UnitCost.HasValue)
            {
               try
               {
                  // dollar sign and up to two decimals
                  costPart = string.Format(System.Globalization.CultureInfo.CurrentCulture, "${0:0.##}", UnitCost.Value);
               }
               catch
               {
                  // The fallback keeps the same two-decimal rounding but has no dollar sign.
                  costPart = UnitCost.Value.ToString("0.##");
               }
            }

            // Cases are checked from most to least complete: cost and unit, then cost only, then
            // unit only, for example "(SF) Concrete Slabs".
            if (!string.IsNullOrEmpty(costPart) && !string.IsNullOrEmpty(unitPart)) return $"({costPart}/{unitPart}) {name}";
            if (!string.IsNullOrEmpty(costPart)) return $"({costPart}) {name}";
            if (!string.IsNullOrEmpty(unitPart)) return $"({unitPart}) {name}";
            // With neither cost nor unit, only the bare name is shown, which may be an empty
            // string.
            return name;
         }
      }
      public string FamilyName 
      { 
         get => _familyName; 
         set 
         { 
            _familyName = value; 
            OnPropertyChanged(nameof(FamilyName)); 
         }
      }

      public string TypeName 
      { 
         get => _typeName; 
         set 
         { 
            _typeName = value; 
            OnPropertyChanged(nameof(TypeName)); 
         }
      }

      public string Description 
      { 
         get => _description; 
         set 
         { 
            _description = value; 
            OnPropertyChanged(nameof(Description)); 
         }
      }

      public string Material 
      { 
         get => _material; 
         set 
         { 
            _material = value; 
            OnPropertyChanged(nameof(Material)); 
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// The null-conditional call means raising a change with no subscribers does nothing.
      /// </summary>
      protected void OnPropertyChanged(string propertyName) => 
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }

   // Data model for expandable parameter items that can show assembly components
   public class ExpandableSharedParameterItem : SharedParameterItem
   {
      private bool _isExpanded = false;
      /// <summary>
      /// Starts as null, so HasAssemblyComponents is false until a collection is assigned.
      /// </summary>
      private ObservableCollection<AssemblyComponentItem> _assemblyComponents;

      public bool IsExpanded
      {
         get => _isExpanded;
         set
         {
            // No equality check, so setting the same value still notifies any binding that toggles
            // the expander.
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
         }
      }

      public ObservableCollection<AssemblyComponentItem> AssemblyComponents
      {
         get => _assemblyComponents;
         set
         {
            _assemblyComponents = value;
            OnPropertyChanged(nameof(AssemblyComponents));
            // HasAssemblyComponents is recomputed only when the collection itself is replaced.
            // Adding or removing items in the existing collection does not raise a change for it.
            OnPropertyChanged(nameof(HasAssemblyComponents));
         }
      }

      /// <summary>
      /// True only for a non-null collection with at least one item; an empty collection counts the
      /// same as none.
      /// </summary>
      public bool HasAssemblyComponents => AssemblyComponents != null && AssemblyComponents.Count > 0;
   }

   // Data model for individual assembly components within expandable items
   public class AssemblyComponentItem : INotifyPropertyChanged
   {
      private bool _isUserAssigned = false;
      private string _function;
      private string _material;
      /// <summary>
      /// Components keep their own line-item id, independent of the parent item's LineItem value.
      /// </summary>
      private string _lineItemId;
      private string _lineItemName;
      private string _unit;
      private double? _unitCost;
      private double? _confidence;

      public string Function
      {
         get => _function;
         set
         {
            _function = value;
            OnPropertyChanged(nameof(Function));
         }
      }

      public string Material
      {
         get => _material;
         set
         {
            _material = value;
            OnPropertyChanged(nameof(Material));
         }
      }

      public string LineItemId
      {
         get => _lineItemId;
         set
         {
            _lineItemId = value;
            OnPropertyChanged(nameof(LineItemId));
         }
      }

      public string LineItemName
      {
         get => _lineItemName;
         set
         {
            _lineItemName = value;
            OnPropertyChanged(nameof(LineItemName));
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }

      public string Unit
      {
         get => _unit;
         set
         {
            _unit = value;
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }

      public double? UnitCost
      {
         get => _unitCost;
         set
         {
            _unitCost = value;
            OnPropertyChanged(nameof(UnitCost));
            OnPropertyChanged(nameof(DisplayLineItemName));
         }
      }

      public bool IsUserAssigned
      {
         get => _isUserAssigned;
         set
         {
            // Same rule as on the parent item: only a real change notifies.
            if (_isUserAssigned != value)
            {
               _isUserAssigned = value;
               
               OnPropertyChanged(nameof(IsUserAssigned));
               
            }
         }
      }

      public double? Confidence
      {
         get => _confidence;
         set
         {
            _confidence = value;
            OnPropertyChanged(nameof(Confidence));
         }
      }

      // Display friendly line item + cost in parentheses, e.g. "($9.6/SF) Concrete Slabs"
      public string DisplayLineItemName
      {
         get
         {
            // Mirrors SharedParameterItem.DisplayLineItemName step for step, so a format change
            // made in one place must also be made in the other to keep rows and components
            // consistent.
            var name = LineItemName ?? string.Empty;
            var unitPart = string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim();
            string costPart = null;
            if (UnitCost.HasValue)
            {
               try
               {
                  costPart = string.Format(System.Globalization.CultureInfo.CurrentCulture, "${0:0.##}", UnitCost.Value);
               }
               catch
               {
                  // Without a dollar sign, a cost such as 12.5 appears as "(12.5/SF) name".
                  costPart = UnitCost.Value.ToString("0.##");
               }
            }

            if (!string.IsNullOrEmpty(costPart) && !string.IsNullOrEmpty(unitPart)) return $"({costPart}/{unitPart}) {name}";
            if (!string.IsNullOrEmpty(costPart)) return $"({costPart}) {name}";
            if (!string.IsNullOrEmpty(unitPart)) return $"({unitPart}) {name}";
            return name;
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;
      protected void OnPropertyChanged(string propertyName) => 
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }

   // Data model for naming parameters dropdown
   public class ParameterGroupItem : INotifyPropertyChanged
   {
      private string _baseText;
      private string _displayText;
      private bool _isDisabled;
      /// <summary>
      /// The meaning of the status values is not defined here, apart from 2, which disables the
      /// item.
      /// </summary>
      private int _completionStatus;

      public string BaseText
      {
         get => _baseText;
         set
         {
            // Notifies only when the text actually changes.
            if (_baseText != value)
            {
               _baseText = value;
               OnPropertyChanged(nameof(BaseText));
            }
         }
      }

      public string DisplayText
      {
         get => _displayText;
         set
         {
            if (_displayText != value)
            {
               _displayText = value;
               OnPropertyChanged(nameof(DisplayText));
            }
         }
      }

      public bool IsDisabled
      {
         get => _isDisabled;
         set
         {
            if (_isDisabled != value)
            {
               _isDisabled = value;
               OnPropertyChanged(nameof(IsDisabled));
            }
         }
      }

      /// <summary>
      /// Setting CompletionStatus also sets IsDisabled. For example, going to 2 disables the item,
      /// and a later change to 1 enables it again.
      /// </summary>
      public int CompletionStatus
      {
         get => _completionStatus;
         set
         {
            if (_completionStatus != value)
            {
               _completionStatus = value;
               OnPropertyChanged(nameof(CompletionStatus));
               // Status 2 disables the item
               IsDisabled = _completionStatus == 2;
            }
         }
      }

      /// <summary>
      /// Controls that show an item through ToString display DisplayText rather than BaseText. If
      /// DisplayText was never set, this returns null.
      /// </summary>
      public override string ToString()
      {
         return DisplayText;
      }
      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Null-conditional invoke, so items with no bound listeners raise nothing.
      /// </summary>
      protected void OnPropertyChanged(string propertyName) => 
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }
}
