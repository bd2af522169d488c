/*
 * The tests drive the simulator without a window. NewSim builds it without running its constructor
 * and resets it. RunUntil steps it by 0.05 s until a state predicate holds, gathering fault flag
 * names along the way. FeedRow chains these waits to carry one row through cylinders B, C and D
 * onto E.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace drarevan.tests
{
	public class SimTests
	{
		static drarevanSim NewSim()
		{
			// The constructor also builds the WPF 3D view, which cannot load here, so it is skipped.
			drarevanSim sim = (drarevanSim)RuntimeHelpers.GetUninitializedObject(typeof(drarevanSim));
			// GetUninitializedObject also skips field initializers, so every field starts at its
			// default and clearAfter has to be set before reset.
			sim.clearAfter = 5;
			sim.reset();
			return sim;
		}

		static IEnumerable<string> Faults(drarevanSim.simState s)
		{
			// The cast assumes that each property whose name starts with "fel" is a bool.
			return s.GetType().GetProperties().Where(p => p.Name.StartsWith("fel") && (bool)p.GetValue(s)).Select(p => p.Name);
		}

		// Steps as a host does until done holds, and returns the fault flags seen on the way.
		static List<string> RunUntil(drarevanSim sim, Func<drarevanSim.simState, bool> done)
		{
			List<string> faults = new List<string>();
			// 2000 steps of 0.05 s cap the wait at 100 simulated seconds, so the assert below
			// fails instead of the loop running forever.
			for (int i = 0; i < 2000 && !done(sim.state); i++)
			{
				sim.simulate(0.05);
				faults.AddRange(Faults(sim.state));
			}
			Assert.True(done(sim.state));
			return faults;
		}

		// Feeds a row of a papers from conveyor 1 and b from conveyor 2 and moves it by B, C and D onto E.
		static List<string> FeedRow(drarevanSim sim, int a, int b, bool turnBack)
		{
			sim.createA = a;
			sim.createB = b;
			// Waits until all a + b papers sit in station B and both conveyors are empty before B
			// is pushed.
			List<string> faults = RunUntil(sim, s => s.papperB.Count == a + b && s.band1.Count + s.band2.Count == 0);
			sim.cylBplus = true;
			faults.AddRange(RunUntil(sim, s => s.cylBf));
			sim.cylBplus = false;
			sim.cylCplus = true;
			faults.AddRange(RunUntil(sim, s => s.papperD > 0));
			sim.cylCplus = false;
			sim.cylDplus = true;
			faults.AddRange(RunUntil(sim, s => s.papperD == 0));
			// With turnBack false, D stays extended and the next wait does not require D to be
			// back.
			sim.cylDplus = !turnBack;
			faults.AddRange(RunUntil(sim, s => s.cylBb && s.cylCb && (s.cylDb || !turnBack)));
			return faults;
		}

		[Fact]
		public void ConveyorsCarryPapersPastTheirSensorsIntoStationB()
		{
			drarevanSim sim = NewSim();
			sim.createA = 2;
			sim.createB = 1;
			bool tr12 = false, tr22 = false;
			RunUntil(sim, s => {
				tr12 |= s.tr12;
				tr22 |= s.tr22;
				return s.papperB.Count == 2;
			});
			Assert.True(tr12 && tr22);
			// The second paper from conveyor 1 waits at position 10 on the conveyor while B holds
			// the first two stacks at 0 and 4.
			RunUntil(sim, s => s.band1.SequenceEqual(new[] { 10.0 }));
			Assert.Equal(new[] { 0.0, 4.0 }, sim.state.papperB);
			Assert.True(sim.state.tr11 && sim.state.tr21);
			Assert.Empty(sim.state.band2);
		}

		[Fact]
		public void FaultsHoldTheCylinders()
		{
			drarevanSim sim = NewSim();
			sim.createA = 1;
			RunUntil(sim, s => s.band1.Any(x => x < 10));
			sim.cylBplus = true;
			RunUntil(sim, s => s.felStockningB);
			// Pushing B while a paper is still below 10 on conveyor 1 raises felStockningB, and B
			// is at 0.9 when that fault appears.
			Assert.Equal(0.9, sim.state.cylBpos);

			sim.cylBplus = false;
			sim.cylCplus = true;
			RunUntil(sim, s => s.papperB.Count == 1 && s.cylBb && s.cylCf);
			sim.cylBplus = true;
			RunUntil(sim, s => s.felStockningBC);
			Assert.Equal(8.9, sim.state.cylBpos);

			sim = NewSim();
			sim.cylFplus = true;
			sim.simulate(0.05);
			// Extending F while E is in its reset position raises felKrockEF within one step, and
			// F does not move.
			Assert.True(sim.state.felKrockEF);
			Assert.Equal(0, sim.state.cylFpos);

			sim = NewSim();
			FeedRow(sim, 1, 0, true);
			double held = sim.state.cylEpos;
			sim.cylEplus = true;
			sim.simulate(0.05);
			Assert.True(sim.state.felEjtomE);
			// Once a row has passed with D returned, extending E raises felEjtomE and E keeps its
			// position.
			Assert.Equal(held, sim.state.cylEpos);
		}

		[Fact]
		public void RowsGoThroughEToDelivery()
		{
			drarevanSim sim = NewSim();
			List<string> faults = FeedRow(sim, 1, 1, true);
			faults.AddRange(FeedRow(sim, 1, 1, true));
			faults.AddRange(FeedRow(sim, 1, 0, true));
			faults.AddRange(FeedRow(sim, 1, 1, false));
			Assert.True(sim.state.cylEb);
			sim.cylFplus = true;
			faults.AddRange(RunUntil(sim, s => s.papperG[0] > 0));
			sim.cylGplus = true;
			faults.AddRange(RunUntil(sim, s => s.deliverNow));
			Assert.Equal("4300", sim.state.deliverance);
			Assert.Empty(faults);
		}

		[Fact]
		public void BPushesTwoStacksKeepingThemFourApart()
		{
			drarevanSim sim = NewSim();
			sim.createA = 1;
			sim.createB = 1;
			RunUntil(sim, s => s.papperB.Count == 2);
			sim.cylBplus = true;
			RunUntil(sim, s => {
				// Precision 9 allows for rounding, and the two stacks must stay 4 apart on every
				// step of the push.
				Assert.Equal(4, s.papperB.Max - s.papperB.Min, 9);
				return s.cylBf;
			});
		}

		[Fact]
		public void ClearAfterEmptiesTheStagesFromItsIndexOn()
		{
			drarevanSim sim = NewSim();
			FeedRow(sim, 1, 1, true);
			sim.createA = 1;
			RunUntil(sim, s => s.papperB.Count == 1);
			sim.createB = 1;
			sim.simulate(0.05);
			Assert.True(sim.state.papperE[0] > 0);

			// clearAfter 1 empties C and every later stage but keeps B's paper and the one on
			// conveyor 2. clearAfter 0 below empties those as well.
			sim.clearAfter = 1;
			sim.simulate(0.05);
			Assert.Equal(0, sim.state.papperC + sim.state.papperD + sim.state.papperE.Sum() + sim.state.papperF.Sum() + sim.state.papperG.Sum());
			Assert.Equal(new[] { 0.0 }, sim.state.papperB);
			Assert.Single(sim.state.band2);

			sim.clearAfter = 0;
			sim.simulate(0.05);
			Assert.Empty(sim.state.papperB);
			Assert.Empty(sim.state.band2);
		}

		[Fact]
		public void SimulateAndResetNotifyTheViewAndResetEmptiesTheMachine()
		{
			drarevanSim sim = NewSim();
			List<string> changed = new List<string>();
			sim.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
			sim.createA = 1;
			sim.cylFplus = true;
			sim.simulate(0.05);
			sim.simulate(0.05);
			Assert.NotEmpty(sim.state.band1);
			Assert.NotEmpty(Faults(sim.state));
			sim.reset();
			// Expects one "state" notification for each simulate call and one for reset.
			Assert.Equal(new[] { "state", "state", "state" }, changed);
			Assert.Empty(sim.state.band1);
			Assert.Equal(6, sim.state.cylEpos);
			Assert.Empty(Faults(sim.state));
		}
	}
}
