// Part 002 Player: the hero as every gameplay scene holds it, driven through its input actions and clip events.
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Items.Scripts;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class PlayerPartTests : GameTest
    {
        GameObject World()
        {
            Boot("World");
            Player.Run("spawn Floor BoxCollider 0 -0.5 0");
            Player.Run("set Floor BoxCollider.m_Size 80,1,80");
            Player.Run("frames 30");
            return GameObject.FindWithTag("Player");
        }

        static EnemyHealth Goblin(float z) =>
            EnemyIdentity.Spawn(EnemyCatalog.GenericPrefab, "goblin", new Vector3(0f, 0f, z), Quaternion.Euler(0f, 180f, 0f)).GetComponent<EnemyHealth>();

        [Fact]
        public void HeroWalksSprintsAndRollsForStamina()
        {
            var hero = World();
            var input = hero.GetComponent<GameAssetsInputs>();
            var stats = hero.GetComponent<PlayerStats>();
            Player.Run("press <Keyboard>/w");
            Player.Run("frames 30");
            float walked = hero.transform.position.z;
            Assert.True(walked > 1f);
            Player.Run("press <Keyboard>/leftShift");
            Player.Run("frames 30");
            Assert.True(input.sprint);
            Assert.True(hero.transform.position.z - walked > walked);     // faster than walking
            Player.Run("release <Keyboard>/leftShift");
            Player.Run("frames 1");
            Assert.False(input.sprint);                                  // the release reaches the hero too
            float before = stats.CurrentStamina;
            Player.Run("press <Keyboard>/leftAlt");
            Player.Run("frames 2");
            Assert.True(stats.CurrentStamina < before);
        }

        [Fact]
        public void LightAttackLandsOnItsClipEventAndSpendsStamina()
        {
            var hero = World();
            var goblin = Goblin(1.4f);
            Player.Run("frames 2");
            var stats = hero.GetComponent<PlayerStats>();
            Player.Run("press <Mouse>/leftButton");
            Player.Run("frames 2");
            Assert.True(hero.GetComponent<CombatController>().IsAttacking);
            Assert.Equal(stats.MaxStamina - 12f, stats.CurrentStamina);
            Player.Run("frames 5");
            Player.Run("send Hero OnAttackHit");
            Assert.True(goblin.CurrentHealth < goblin.MaxHealth);
        }

        [Fact]
        public void GuardParriesPerfectlyThenPartlyThenBlocks()
        {
            var hero = World();
            var damageable = hero.GetComponent<PlayerDamageable>();
            var stats = hero.GetComponent<PlayerStats>();
            var from = hero.transform.position + Vector3.forward;
            var shield = ScriptableObject.CreateInstance<ItemData>();
            (shield.itemId, shield.itemType, shield.equipmentSlot) = ("buckler", ItemType.Equipment, EquipmentSlot.Shield);
            InventoryManager.Instance.Equipment.EquipItem(new Item(shield, 1));
            Player.Run("press <Mouse>/rightButton");
            Player.Run("frames 2");
            Assert.Equal(GuardResult.PerfectParry, damageable.ReceiveAttack(20f, from, 0f));
            Player.Run("release <Mouse>/rightButton");
            Player.Run("frames 40");
            Player.Run("press <Mouse>/rightButton");
            Player.Run("frames 12");                                     // past the perfect window, inside the partial one
            Assert.Equal(GuardResult.PartialParry, damageable.ReceiveAttack(20f, from, 0f));
            Assert.Equal(stats.MaxHealth, stats.CurrentHealth);           // a partial parry is not a hit
            Player.Run("frames 30");
            float stamina = stats.CurrentStamina;
            Assert.Equal(GuardResult.Blocked, damageable.ReceiveAttack(20f, from, 0f));
            Assert.True(stats.CurrentStamina < stamina);
        }

        [Fact]
        public void LockOnTakesTheEnemyInFront()
        {
            var hero = World();
            Goblin(4f);
            Player.Run("frames 2");
            Player.Run("press <Keyboard>/q");
            Player.Run("frames 2");
            Assert.True(hero.GetComponent<LockOnSystem>().IsLocked);
        }

        [Fact]
        public void SpellbookKeepsAChoicePerStaffAndFallsBackToItsDefault()
        {
            var hero = World();
            var book = hero.GetComponent<PlayerSpellbook>();
            SpellDefinition Spell(string id)
            {
                var s = ScriptableObject.CreateInstance<SpellDefinition>();
                s.spellId = id;
                s.displayName = id;
                SpellCatalog.Registry.Register("core:" + id, s, "core");
                return s;
            }
            var spark = Spell("spark");
            var frost = Spell("frost");
            var staff = ScriptableObject.CreateInstance<ItemData>();
            staff.itemId = "oak_staff";
            staff.weaponCategory = WeaponCategory.Staff;
            staff.defaultLightSpell = "spark";
            staff.defaultHeavySpell = "spark";
            Assert.Same(spark, book.Resolve(staff, false));
            Assert.False(book.Assign(staff, true, "frost"));              // not learned yet
            Assert.True(book.Learn("frost"));
            Assert.True(book.Assign(staff, true, "frost"));
            Assert.Same(frost, book.Resolve(staff, true));
            Assert.Same(spark, book.Resolve(staff, false));               // the other button keeps its own
            Assert.Same(spark, book.Cycle(staff, true));
            book.ResetToDefault();
            Assert.Same(spark, book.Resolve(staff, true));
            Assert.Null(book.Resolve(null, true));
        }

        [Fact]
        public void ExperienceLevelsUpAndPointsAreSpent()
        {
            var hero = World();
            var stats = hero.GetComponent<PlayerStats>();
            int levels = 0;
            using var sub = EventBus.Subscribe<PlayerLevelUpEvent>(_ => levels++);
            stats.GainExperience(PlayerStats.ExperienceToNextLevel(1));
            Assert.Equal((2, 1, 3), (stats.CurrentLevel, levels, stats.UnspentPoints));
        }
    }
}
