/*
 * Checks MeshLibrary and SoundLibrary, which read resources embedded in the plugin. Each result is
 * cached, so repeated Get calls and the bought bear share one instance. A missing or malformed
 * resource gives null and a log line.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrilaNex.Tests
{
    public class LibraryTests
    {
        private static int Count(string log, string part) => log.Split(part).Length - 1;

        [Fact]
        public void TheBearsModelAndSoundsAreReadFromThePluginOnceAndShared()
        {
            Host.Level();
            DecoyBear bear = Host.Buy("Decoy Bear").GetComponent<DecoyBear>();
            MeshLibrary.Model body = MeshLibrary.Get("decoy_bear.mesh", "DecoyBear_Body");
            Assert.Equal("Bear Fur", Assert.Single(body.Parts).MaterialName);
            // Assert.Same proves the second Get returns the cached model and does not re-read it.
            Assert.Same(body, MeshLibrary.Get("decoy_bear.mesh", "DecoyBear_Body"));
            Assert.Same(body.Mesh, bear.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Decoy Bear Body").sharedMesh);
            Assert.Equal("Brass", Assert.Single(MeshLibrary.Get("decoy_bear.mesh", "DecoyBear_Key").Parts).MaterialName);

            AudioClip love = SoundLibrary.Get("decoy_bear_love.pcm");
            Assert.Same(love, SoundLibrary.Get("decoy_bear_love.pcm"));
            // The bear's love and winding sounds are the library's cached clips themselves.
            Assert.Same(love, bear.loveSound.Sounds[0]);
            // 88,200 bytes of 16-bit mono samples at 44.1 kHz.
            Assert.Equal(1f, love.length, 3);
            Assert.Same(SoundLibrary.Get("decoy_bear_winding.pcm"), bear.windingSound.Sounds[0]);
            Assert.DoesNotContain("[Error", Host.Take());
        }

        [Fact]
        public void AMissingOrMalformedResourceGivesNothingAndIsLogged()
        {
            Host.Load();
            Host.Take();
            // Each lookup runs twice. Model failures are logged once and then remembered, while a
            // missing sound is logged on every call, as the counts of 1 and 2 show.
            for (int i = 0; i < 2; i++)
            {
                Assert.Null(MeshLibrary.Get("no_such_model.mesh", "Anything"));
                // A sound resource fails the model header check.
                Assert.Null(MeshLibrary.Get("decoy_bear_winding.pcm", "Anything"));   // sound samples, not HWM1
                Assert.Null(SoundLibrary.Get("no_such_sound.pcm"));
            }
            string log = Host.Take();
            Assert.Equal(1, Count(log, "Embedded model 'BrilaNex.Assets.no_such_model.mesh' is missing."));
            Assert.Equal(1, Count(log, "'decoy_bear_winding.pcm' is not a HWM1 model."));
            Assert.Equal(2, Count(log, "Embedded sound 'BrilaNex.Assets.no_such_sound.pcm' is missing."));
        }
    }
}
