using UnityEngine;
using Welrelor.Indoor.Game.World.Scenery;
using Xunit;

namespace Welrelor.Indoor.Tests.World.Scenery
{
    public sealed class PropsTests
    {
        /// <summary>A spot whose draw turns the prop within 0.15 rad of this angle modulo a quarter turn.</summary>
        static (Vector3 At, float Yaw) TurnedNear(float turn)
        {
            Vector3 at;
            float yaw;
            int i = 0;
            do
            {
                at = new Vector3(i++ * 0.37f, 2f, 5f);
                yaw = Buildings.Random(at.x, -at.z)() * Mathf.PI * 2f;
            }
            while (Mathf.Abs(Mathf.Repeat(yaw, Mathf.PI / 2f) - turn) > 0.15f);
            return (at, yaw);
        }

        // A prop's pieces lie within its own outline, measured along the axes its boxes are turned to.
        [Theory]
        [InlineData("bench", 0.85f, 0.26f)]
        [InlineData("picnic_table", 0.9f, 0.925f)]
        [InlineData("info_board", 0.95f, 0.25f)]
        [InlineData("beehive", 1.5f, 0.85f)]
        [InlineData("gasometer", 7.65f, 7.65f)]
        [InlineData("bike_rack", 0.93f, 0.41f)]
        [InlineData("storage_tank", 4.8f, 4.7f)]
        [InlineData("charging_station", 0.225f, 0.165f)]
        [InlineData("cave_entrance", 1.9f, 0.75f)]
        public void PiecesTurnWithTheProp(string kind, float halfAlong, float halfAcross)
        {
            // Near 45 degrees a single piece turned the other way lands furthest from where it
            // belongs; near 22.5 degrees four corner pieces do.
            foreach (float turn in new[] { Mathf.PI / 4f, Mathf.PI / 8f })
            {
                var (at, yaw) = TurnedNear(turn);
                var mesh = new MeshAccumulator();
                Props.Build(kind, at, mesh);

                float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                foreach (var v in mesh.Build(kind, out _).vertices)
                {
                    // Props work with z mirrored; their boxes turn local x to (cos, -sin) and z to (sin, cos).
                    float dx = v.x - at.x, dz = at.z - v.z;
                    Assert.InRange(dx * cos - dz * sin, -halfAlong - 1e-3f, halfAlong + 1e-3f);
                    Assert.InRange(dx * sin + dz * cos, -halfAcross - 1e-3f, halfAcross + 1e-3f);
                }
            }
        }

        [Fact]
        public void AMountainHutsRoofMeetsAtTheRidgeAndOverhangsTheWalls()
        {
            var (at, yaw) = TurnedNear(Mathf.PI / 4f);
            var mesh = new MeshAccumulator();
            Props.Build("mountain_hut", at, mesh);
            float top = float.MinValue, eaves = 0f;
            var vertices = mesh.Build("mountain_hut", out _).vertices;
            foreach (var v in vertices) top = Mathf.Max(top, v.y);
            foreach (var v in vertices)
            {
                float across = (v.x - at.x) * Mathf.Sin(yaw) + (at.z - v.z) * Mathf.Cos(yaw);
                if (v.y > top - 0.01f) Assert.InRange(across, -0.1f, 0.1f);
                eaves = Mathf.Max(eaves, Mathf.Abs(across));
            }
            // The walls are 1.6 m from the ridge line either way.
            Assert.True(eaves > 1.65f);
        }
    }
}
