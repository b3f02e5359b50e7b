/*
 * Runs Program.Main with --init-only into a new data folder and checks the results: exit code 0,
 * config.json, the four seed WAV files and an admin built from the given user, password and name.
 */
using System;
using System.IO;
using TimbreEscolar;
using Xunit;

namespace TimbreEscolar.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void InitOnlyCreatesDataAndSetsTheAdmin()
        {
            string dir = TestServer.NewDataDir();
            // Set to 1 first, so reading 0 afterwards proves that Main set it.
            Environment.ExitCode = 1;

            Program.Main(new[] { "--init-only", "--data-dir=" + dir, "--init-admin-user=rector", "--init-admin-pass=Clave#2026", "--init-admin-name=Rectora" });

            Assert.Equal(0, Environment.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, "config.json")));
            foreach (var wav in new[] { "timbre_clasico.wav", "melodia_recreo_1.wav", "melodia_recreo_2.wav", "sirena_emergencia.wav" })
            {
                // Each file must be longer than a 44-byte WAV header, so it holds sample data.
                Assert.True(new FileInfo(Path.Combine(dir, "audio", wav)).Length > 44, wav);
            }
            var admin = Database.GetUserByUsername("rector");
            Assert.Equal("admin", admin.role);
            Assert.Equal("Rectora", admin.displayName);
            Assert.True(Security.VerifyPassword("Clave#2026", admin.passwordHash, admin.passwordSalt));
            // The given password replaces the default admin password.
            Assert.False(Security.VerifyPassword("Admin123!", admin.passwordHash, admin.passwordSalt));
        }
    }
}
