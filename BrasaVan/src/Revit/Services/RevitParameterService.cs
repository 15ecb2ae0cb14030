namespace BrasaVan.Revit.Services;

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class RevitParameterService
{
    /// <summary>The model categories the BrasaVan parameters are bound to.</summary>
    private static readonly BuiltInCategory[] TargetCategories =
    {
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Railings,
        BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_GenericModel,
    };

    /// <summary>Categories that exist in this document, for the parameter bindings.</summary>
    private List<Category> GetTargetCategories() =>
        TargetCategories.Select(c => Category.GetCategory(_doc, c)).Where(c => c != null).ToList();

    /// <summary>
    /// Binds BrasaVan_CapacityRatio to the target categories as an instance parameter. An existing
    /// binding is kept. CreateCapacityRatioParameter must have run first.
    /// </summary>
    public void BindCapacityRatioParameter() =>
        EnsureBound(CapacityRatioParameterName, SpecTypeId.Number, typeBinding: false, "Bind BrasaVan Capacity Ratio");

    /// <summary>
    /// Creates the named shared parameter in the BrasaVan group if missing and binds it to the target
    /// categories (per type or per instance). A definition already bound is left as it is.
    /// </summary>
    internal void EnsureBound(string name, ForgeTypeId spec, bool typeBinding, string transactionName)
    {
        if (_defFile == null)
            throw new InvalidOperationException("No shared parameter file found. Please set one in Revit options.");
        var group = _defFile.Groups.get_Item(ParameterGroupName) ?? _defFile.Groups.Create(ParameterGroupName);
        CreateParameterIfNotExists(group, name, spec);
        var definition = group.Definitions.get_Item(name);
        if (_doc.ParameterBindings.get_Item(definition) != null) return;

        var categorySet = _doc.Application.Create.NewCategorySet();
        foreach (var category in GetTargetCategories()) categorySet.Insert(category);
        Binding binding = typeBinding
            ? _doc.Application.Create.NewTypeBinding(categorySet)
            : _doc.Application.Create.NewInstanceBinding(categorySet);

        using var trans = new Transaction(_doc, transactionName);
        trans.StartSilent();
        _doc.ParameterBindings.Insert(definition, binding, GroupTypeId.AnalysisResults);
        trans.Commit();
    }
}
