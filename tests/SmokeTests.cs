using System.Collections.Generic;
using Xunit;

namespace Kingdee.BOS.App.KDSCaculateService.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void CartesianProduct()
        {
            var result = CommonHelper.CartesianProduct(new List<List<string>> { new List<string> { "a", "b" }, new List<string> { "1", "2", "3" } });
            Assert.Equal(6, result.Count);
        }

        [Fact]
        public void DatabaseIsCreated()
        {
            using (var db = new TestDatabase())
            {
                db.Execute("CREATE TABLE T_SMOKE (FID INTEGER)");
                db.Execute("INSERT INTO T_SMOKE VALUES (@p0)", 1);
            }
        }
    }
}
