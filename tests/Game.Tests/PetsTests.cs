using System;
using System.Linq;
using Assets.Project.Pets.Scripts;
using Xunit;

namespace Game.Tests
{
    public class PetsTests : GameTest
    {
        [Fact]
        public void CatalogLoadsThePetsFromResourcesCheapestFirst()
        {
            Boot();
            Assert.Equal(new[] { "core:otter", "core:french_bulldog" }, PetCatalog.All.Select(d => d.Id));
            PetDefinition lola = PetCatalog.Find("french_bulldog");
            Assert.Equal(PetGait.Bulldog, lola.gait);
            Assert.Null(PetCatalog.Find("core:unicorn"));
        }

        [Fact]
        public void EverySpecialMoveHasItsProfile()
        {
            foreach (PetSpecialMove move in Enum.GetValues(typeof(PetSpecialMove)))
                if (move != PetSpecialMove.None)
                    Assert.True(PetSpecials.Length(move) > 0f, move.ToString());
        }
    }
}
