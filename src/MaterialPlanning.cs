/*
 * Plain data shapes for multi-level material planning: a plan holds job, product, depot, due date,
 * revision and fingerprint, plus an ordered list of rows. Each row carries an item's level in the
 * recipe tree and its quantity breakdown from need through stock use to produce or purchase.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

public class MaterialPlanningPageReference
{
    public string Job;
}

public class MultiLevelMaterialRow
{
    public string Item, Name, Unit, Recipe;
    public int Level, RecipeVersion;
    public bool Root;
    public decimal Normal, Waste, Required, OnHand, Blocked, OtherReserved, Available, UseStock, Produce, Purchase;
}

public class MultiLevelMaterialPlan
{
    public string Job, Product, Depot, Fingerprint;
    public long Revision;
    public DateTime Due;
    public List<MultiLevelMaterialRow> Rows = new List<MultiLevelMaterialRow>();
}
