/*
 * Reads the shipped Pin25 data and calibration files and shows that ReadData, Calibration.Load,
 * DecodeIds and Fit refuse altered input with their exact messages, and that the Solver clamps its
 * inputs and stops outside the calibrated range. Each reader is fed the shipped bytes with a
 * single float overwritten at a byte offset, or with a byte appended at its end; the calibration
 * and the solver run on top of the data that ReadData returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static SkywingCape.SkywingCapePin25Runtime;

namespace SkywingCape.Tests
{
    /// <summary>The Pin25 data files, the feather meshes' ids and fit, and the solver.</summary>
    public class Pin25DataTests
    {
        /// <summary>
        /// Every call reads the file again, so an array altered by one test case never leaks into
        /// another.
        /// </summary>
        private static byte[] Shipped(string file) { return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file)); }
        private static byte[] DataBytes { get { return Shipped("SWC_Pin25_v0111.bytes"); } }
        private static byte[] CalibrationBytes { get { return Shipped("SWC_Pin25_Kalibrierung_v0118.bytes"); } }

        /// <summary>The shipped bytes with a float written at an offset, or a byte appended at -1.</summary>
        private static byte[] Altered(byte[] bytes, int at, float value)
        {
            // Appending one zero byte makes the file one byte too long.
            if (at < 0) { return bytes.Concat(new byte[1]).ToArray(); }
            // BitConverter writes the float's four bytes in the machine's byte order, overwriting
            // the bytes from that offset.
            BitConverter.GetBytes(value).CopyTo(bytes, at);
            return bytes;
        }

        private static void Refused(string message, Action read)
        {
            // The message must match in full after its prefix, and Assert.Throws takes only this
            // exact exception type, not a subclass.
            Assert.Equal("SWC Pin25: " + message, Assert.Throws<InvalidOperationException>(read).Message);
        }

        private static Mesh FeatherMesh(string name)
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "skywingcape_animated"));
            GameObject prefab = bundle.LoadAsset<GameObject>(bundle.GetAllAssetNames()[0]);
            return prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == name).sharedMesh;
        }

        /// <summary>
        /// Each row overwrites one float at a byte offset of the data file and expects ReadData to
        /// stop with that message; -1 appends a byte instead.
        /// </summary>
        [Theory]
        [InlineData(0, 0f, "Falsches Dateiformat.")]
        [InlineData(4, 32f, "33x33 / 10 Federmeshes erwartet.")]
        [InlineData(16, 0f, "Physikwerte ungueltig.")]
        [InlineData(44, 0.5f, "Pin-Gewicht ungueltig.")] // a neck node not fully pinned
        [InlineData(56660, 0f, "Meshname ungueltig.")]
        [InlineData(56680, 0f, "Meshdaten ungueltig.")]
        [InlineData(56696, 5f, "Cloth-Index ungueltig.")]
        [InlineData(56712, 2f, "Mappinggewicht ungueltig.")]
        [InlineData(56716, 0.5f, "Mappinggewicht/Gain ungueltig.")]
        [InlineData(-1, 0f, "Unerwartete Restdaten.")]
        public void ReadDataRefusesAnAlteredFile(int at, float value, string message)
        {
            Refused(message, () => ReadData(Altered(DataBytes, at, value)));
        }

        [Theory]
        [InlineData(0, 0f, "Kalibrierdatei: Format falsch.")]
        [InlineData(12, 271f, "Kalibrierdatei: Header falsch.")]
        [InlineData(-1, 0f, "Kalibrierdatei: Laenge falsch.")]
        [InlineData(20, 0.1f, "Kalibrierung: Ruheform abweichend.")]
        [InlineData(13088, 0.5f, "Kalibrierung: Pin-Gewichte abweichend.")]
        [InlineData(17444, 0.01f, "Kalibrierung: Nackenpunkt nicht fixiert.")]
        [InlineData(30500, 5f, "Kalibrierung: Feld ungueltig.")]
        [InlineData(291896, -1f, "Kalibrierung: Eingangsdaten ungueltig.")]
        [InlineData(291872, 0.5f, "Kalibrierung: Start muss windstill sein.")]
        public void CalibrationRefusesAnAlteredFile(int at, float value, string message)
        {
            // The data comes from unaltered bytes, so only the calibration's fault can cause the
            // refusal.
            Data data = ReadData(DataBytes);
            Refused(message, () => Calibration.Load(data, Altered(CalibrationBytes, at, value)));
        }

        [Theory]
        [InlineData("altered", "Vertex-ID veraendert.")]
        [InlineData("repeated", "Vertex-ID Abdeckung 89/90")]
        [InlineData("missing", "UV-Kanal 2 fehlt.")]
        [InlineData("unreadable", "Mesh Read/Write fehlt.")]
        public void DecodeIdsRefusesIdsThatDoNotCoverTheMap(string fault, string message)
        {
            Mesh mesh = FeatherMesh("SWC_CenterFill_Upper");
            List<Vector2> ids = new List<Vector2>();
            mesh.GetUVs(2, ids);
            // Shifting one id's u by a small fraction must be enough for a refusal.
            if (fault == "altered") { ids[3] += new Vector2(0.4f / 255f, 0f); }
            // With 90 vertices and the second given the first one's id, only 89 distinct ids
            // remain, hence the 89/90 coverage in the message.
            if (fault == "repeated") { ids[1] = ids[0]; }
            // Cleared, the channel is stored as an empty list, so DecodeIds finds channel 2
            // without data.
            if (fault == "missing") { ids.Clear(); }
            mesh.SetUVs(2, ids);
            mesh.isReadable = fault != "unreadable";
            // The check relies on a fresh load giving an unaltered mesh, whose ids must still be
            // 90 distinct values.
            Assert.Equal(90, DecodeIds(FeatherMesh("SWC_CenterFill_Upper"), 90).Distinct().Count());
            Refused(message, () => DecodeIds(mesh, 90));
        }

        [Theory]
        [InlineData("flat", "FBX-Koordinatenfit singulaer: SWC_CenterFill_Upper")]
        [InlineData("sheared", "FBX-Basis nicht orthogonal/einheitlich: SWC_CenterFill_Upper")]
        [InlineData("moved", "FBX-Basis passt nicht zum exportierten Modell: SWC_CenterFill_Upper")]
        public void FitRefusesAMapThatNoUniformOrthogonalBasisTakesOntoTheMesh(string fault, string message)
        {
            Map map = ReadData(DataBytes).maps.Single(m => m.name == "SWC_CenterFill_Upper");
            Mesh mesh = FeatherMesh("SWC_CenterFill_Upper");
            int[] ids = DecodeIds(mesh, 90);
            float error;
            // A clean fit first, with an error under 1e-4, shows that only the fault below causes
            // the refusal.
            Fit(map, mesh, ids, out error);
            Assert.True(error < 1e-4f);
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                if (fault == "flat") { map.original[i].z = 0f; }
                // Flat sets z to 0 on every original map point so the fit is singular; sheared
                // adds half of y to x on every mesh vertex.
                if (fault == "sheared") { vertices[i].x += 0.5f * vertices[i].y; }
            }
            // Moving a single vertex by 0.005 in z is enough for no basis to match the exported
            // model.
            if (fault == "moved") { vertices[7] += new Vector3(0f, 0f, 0.005f); }
            mesh.vertices = vertices;
            Exception refused = Assert.Throws<InvalidOperationException>(() => Fit(map, mesh, ids, out error));
            // StartsWith, because the message goes on past the mesh name.
            Assert.StartsWith("SWC Pin25: " + message, refused.Message);
        }

        [Fact]
        public void SolverClampsItsInputs()
        {
            Data data = ReadData(DataBytes);
            Calibration calibration = Calibration.Load(data, CalibrationBytes);
            // Both solvers run 120 steps of 1/120 s, one second, with the same last input; the
            // wild one gets values past 1 and -1.
            Solver wild = new Solver(data, calibration), full = new Solver(data, calibration);
            for (int i = 0; i < 120; i++)
            {
                wild.Step(1f / 120f, 4f, -3f, 0.5f);
                full.Step(1f / 120f, 1f, -1f, 0.5f);
            }
            // The full run must really move the cloth, or equal positions would prove nothing.
            Assert.True(full.MaxDisplacement > 0.1f);
            // Equal positions show that values past 1 and -1 change nothing.
            Assert.Equal(full.Positions, wild.Positions);
        }

        [Fact]
        public void SolverStopsWhenTheClothLeavesTheCalibratedRange()
        {
            Data data = ReadData(DataBytes);
            Calibration calibration = Calibration.Load(data, CalibrationBytes);
            // Scaling front tenfold in this test's own data pushes the cloth past the range the
            // calibration covers.
            for (int i = 0; i < data.front.Length; i++) { data.front[i] *= 10f; }
            Solver solver = new Solver(data, calibration);
            // The first step lies outside the assertion, so it must not yet throw; within the next
            // 240 steps, two seconds, it must.
            solver.Step(1f / 120f, 1f, 0f, 0f);
            Refused("Kalibrierter Solver ausserhalb Testbereich; Pin25 angehalten.", () =>
            {
                for (int i = 0; i < 240; i++) { solver.Step(1f / 120f, 1f, 0f, 0f); }
            });
        }
    }
}
