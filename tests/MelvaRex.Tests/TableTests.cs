/*
 * Tests the paged table query of the V2 layer. ExecutePipeline takes a sort stage, match stages,
 * an attribute name that picks the projected columns, a search model for paging and optional
 * left-join lookups. It returns the total count together with one page of rows. HasDuplicate
 * counts repeated values of a field, ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelvaRex.Models;
using MongoDB.Bson;
using Xunit;

namespace MelvaRex.Tests;

public class TableTests
{
    /// <summary>
    /// Gives the tests a concrete search model with only the inherited Page and PageSize.
    /// </summary>
    private class ProductSearch : TableSearchModel
    {
    }

    private readonly IMongoDBDataAccessLayerV2 _dal = Mongo.V2();

    private void AddProducts()
    {
        var pens = new CategoryMongoModel { Title = "Pens" };
        var inks = new CategoryMongoModel { Title = "Inks" };
        _dal.AddMultiple(new[] { pens, inks });
        // Pen and pen differ only in case, as do Ink and INK, Cap has no category, and INK is
        // invalid.
        _dal.AddMultiple(new[]
        {
            new ProductMongoModel { Name = "Pen", Stock = 1, CategoryId = pens.Id },
            new ProductMongoModel { Name = "pen", Stock = 2, CategoryId = pens.Id },
            new ProductMongoModel { Name = "Ink", Stock = 3, CategoryId = inks.Id },
            new ProductMongoModel { Name = "Cap", Stock = 4 },
            new ProductMongoModel { Name = "INK", Stock = 5, CategoryId = inks.Id, IsValid = false }
        });
    }

    [Fact]
    public async Task ExecutePipelineGivesTheTotalAndOneProjectedPage()
    {
        AddProducts();
        var sort = new BsonDocument("$sort", new BsonDocument("Stock", 1));
        // A left join from CategoryId to the categories that brings Title into the row's Category.
        var lookup = "Category".GetLookupForLeftJoin<ProductMongoModel, CategoryMongoModel>("CategoryId", "Title");

        // The valid products sorted by stock are Pen 1, pen 2, Ink 3 and Cap 4, and page 1 of size
        // 2 returns Ink and Cap, so pages count from zero. Cap has no category, and Stock reads 0
        // because it is no Column.
        var page = await _dal.ExecutePipeline<ProductMongoModel, ProductRow>(sort,
            new BsonDocument("$match", new BsonDocument("IsValid", true)), "ColumnAttribute", new ProductSearch { Page = 1, PageSize = 2 }, lookup);
        // Stock > 2 matches Ink, Cap and INK, and the invalid INK is included because no IsValid
        // stage is given.
        var stockOver2 = new List<BsonDocument> { new BsonDocument("$match", new BsonDocument("Stock", new BsonDocument("$gt", 2))) };
        var all = await _dal.ExecutePipeline<ProductMongoModel, ProductRow>(sort, stockOver2, "ColumnAttribute", new ProductSearch { PageSize = 10 });
        // A second run with the same stage list gives the same total.
        var again = await _dal.ExecutePipeline<ProductMongoModel, ProductRow>(sort, stockOver2, "ColumnAttribute", new ProductSearch { PageSize = 10 });

        Assert.Equal(4, page.TotalItems);
        Assert.Equal(new[] { ("Ink", "Inks", 0), ("Cap", null, 0) }, page.Items.Select(x => (x.Name, x.Category, x.Stock)));
        Assert.Equal(3, all.TotalItems);
        Assert.Equal(new[] { "Ink", "Cap", "INK" }, all.Items.Select(x => x.Name));
        Assert.Equal(3, again.TotalItems);
    }

    [Fact]
    public async Task HasDuplicateCountsValuesThatRepeatIgnoringCase()
    {
        AddProducts();

        // Pen/pen and Ink/INK each repeat when case is ignored, which gives 2, and the invalid INK
        // still counts.
        Assert.Equal(2, await _dal.HasDuplicate<ProductMongoModel>("Name"));
    }
}
