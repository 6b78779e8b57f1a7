/*
 * Tests animation from the trajectory and vibration samples. Moving the trajectory slider must
 * place atoms at the matching frame, regroup bond cylinders and remember each slot's slider value.
 * The path dot must follow the slider and the path line must follow its points. Playing a
 * vibration row must displace atoms, and a zero amplitude must return them to the file geometry.
 * Positions are compared as local coordinates within a tolerance.
 */
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MotionTests
    {
        /// <summary>
        /// The 2e-3 tolerance allows for float error in positions that are interpolated or
        /// animated.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 2e-3f, $"expected {expected}, got {actual}");

        [Fact]
        public void TrajectorySliderMovesAtomsRegroupsBondsAndKeepsItsValuePerSlot()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 3", "wait 1", "slide _sliderAtomsAnimation 0.5");
            // 0.5 is t = 1.0: the file's second frame, chemical y and z swapped.
            Near(new Vector3(-1.5f, 0f, 0.3f), Run.Local("H1"));
            Near(new Vector3(1.22f, 0f, 0f), Run.Local("N3"));

            Run.Do("slide _sliderAtomsAnimation 1");
            Near(new Vector3(-2.6f, 0f, 0.8f), Run.Local("H1"));
            // At t = 2 the file drops 1-2; the C-N cylinders sit in their group, no empty group stays.
            var bonds = FileIOReader.Instance.BondsRoots[0].transform.Cast<Transform>().ToList();
            Assert.Equal(new[] { "BGroup_2-3" }, bonds.Select(b => b.name).ToArray());
            // The two children are the two cylinders of the C-N bond.
            Assert.Equal(2, bonds[0].childCount);

            // Molecule 2 gets a single-frame file: the slider hides at 0; back on 1 it holds 1 again.
            var slider = UIActionHandler.Instance._sliderAtomsAnimation;
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1");
            Assert.False(slider.gameObject.activeSelf);
            // The slider is hidden and reset to 0 for molecule 2.
            Assert.Equal(0f, slider.value);
            Run.Do("toggle _toggleSwitchMolecule_1 on", "wait 1");
            // The slider is restored to 1 when molecule 1 is shown again.
            Assert.Equal(1f, slider.value);
            Near(new Vector3(-2.6f, 0f, 0.8f), Run.Local("H1"));
        }

        [Fact]
        public void PathDotFollowsTheSliderByArcLengthAndLineConnectFollowsItsPoints()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 3", "wait 1");
            var path = Actions.Find("Reaction Path").transform;
            var dot = path.Find("Dot");
            // The three points are symmetric, so half the arc length is the middle point.
            foreach (var (value, point) in new[] { ("0", 0), ("0.5", 1), ("1", 2) })
            {
                Run.Do("slide _sliderAtomsAnimation " + value);
                Near(path.Find("Point " + point).position, dot.position);
            }

            var line = path.Find("PathLine").GetComponent<LineRenderer>();
            // The line has 21 positions, so index 10 is its middle.
            Assert.Equal(21, line.positionCount);
            var middle = path.Find("Point 1");
            middle.position += Vector3.up;
            // The wait lets frames run so the line is rebuilt after the point moved.
            Run.Do("wait 0.1");
            // The middle of the line follows the moved middle point, so the line passes through
            // its points.
            Near(middle.position, line.GetPosition(10));
        }

        [Fact]
        public void VibrationRowsPlayAndSwitchingRowsKeepsTheFileGeometry()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 6", "wait 1");
            string row = "VibrationListDataSource.scrollRect/Content/Cell(Clone)#";
            // Cell #3 is mode 3, whose frequency 3758.3 is the highest of the three.
            var cell = Actions.Find(row + "3").GetComponent<VibrationCell>();
            Assert.Equal(new[] { "3", "B2", "3758.3", "44.92" },
                new[] { cell.indexLabel, cell.symLabel, cell.freqLabel, cell.irLabel }.Select(t => t.text).ToArray());
            var rest = Run.Atoms().Select(a => a.localPosition).ToArray();
            Near(new Vector3(0f, -0.521953f, 0.759062f), rest[1]);

            // After half a second mode 1 is at full amplitude: H2 moves by its (0, 0.47, 0.53), y/z swapped.
            Run.Do($"click {row}1/button");
            Near(rest[1] + new Vector3(0f, 0.53f, 0.47f), Run.Atoms()[1].localPosition);

            // Switching rows and setting the amplitude to 0 must put every atom back at its rest
            // position rather than leave it displaced.
            Run.Do($"click {row}3/button", "slide _sliderVibrationAmplitude 0", "wait 0.3");
            Assert.Equal("Amplitude: 0.00", Actions.Find("_labelVibrationAmplitude").GetComponent<TMP_Text>().text);
            for (int i = 0; i < 3; i++) Near(rest[i], Run.Atoms()[i].localPosition);
        }
    }
}
