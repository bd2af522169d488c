/*
 * Steps a simulated machine: items ride two conveyor lists, cylinder B pushes them along a line of
 * stacks, and loads pass through stations C, D, E, F and G, each worked by the cylinder of the
 * same letter. Callers set the plus flags and the createA/createB counters, then call simulate
 * with a time step. simulate builds a fresh simState from the previous state and the flags,
 * replaces state and raises PropertyChanged for "state". Because each step starts from a new
 * simState, every error flag and any station data not copied over returns to its default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;

namespace drarevan
{
	public class drarevanSim : INotifyPropertyChanged
	{
		/// <summary>
		/// Pending items for band1 and band2; simulate consumes these counts.
		/// </summary>
		public int createA = 0;
		public int createB = 0;

		/// <summary>
		/// While a flag is set its cylinder moves toward its far end, otherwise back home; E never
		/// moves back on its own.
		/// </summary>
		public bool cylBplus = false;
		public bool cylCplus = false;
		public bool cylDplus = false;
		public bool cylEplus = false;
		public bool cylFplus = false;
		public bool cylGplus = false;
		/// <summary>
		/// How far down the line data survives a step: above 0 the stacks and conveyors, above 1
		/// the C load, above 2 D, above 3 E and F, above 4 G. Anything not copied starts at zero,
		/// and below 2 stacks reaching 12 are dropped.
		/// </summary>
		public int clearAfter = 5;

		public drarevanSim ()
		{
			reset();
			model3d = new drarevan3d(this);
		}

		public simState state { get; set; }

		public class simState {
			public List<double> band1 = new List<double>();
			public List<double> band2 = new List<double>();
			public SortedSet<double> papperB = new SortedSet<double>();
			public int papperC = 0;
			public int papperD = 0;
			/// <summary>
			/// Loading n items adds one to each of the first n entries, so index 0 alone tells
			/// whether the station holds anything.
			/// </summary>
			public int[] papperE = new int[4];
			public int[] papperF = new int[4];
			public int[] papperG = new int[4];
			/// <summary>
			/// Furthest (most negative) point the station's load has reached, kept by Math.Min so
			/// the load stays put when its cylinder returns.
			/// </summary>
			public double posPapperC;
			public double posPapperF;
			public double posPapperG;
			public double posBand1;
			public double posBand2;

			public bool deliverNow = false;
			public string deliverance = "";

			public double cylBpos { get; set; }
			public double cylCpos { get; set; }
			public double cylDpos { get; set; }
			public double cylEpos { get; set; }
			public double cylFpos { get; set; }
			public double cylGpos { get; set; }
			public bool cylBb { get; set; }
			public bool cylCb { get; set; }
			public bool cylDb { get; set; }
			public bool cylEb { get; set; }
			public bool cylFb { get; set; }
			public bool cylGb { get; set; }
			public bool cylBf { get; set; }
			public bool cylCf { get; set; }
			public bool cylDf { get; set; }
			public bool cylEf { get; set; }
			public bool cylFf { get; set; }
			public bool cylGf { get; set; }

			public bool tr11 { get; set; }
			public bool tr12 { get; set; }
			public bool tr21 { get; set; }
			public bool tr22 { get; set; }

			public bool felStockningB { get; set; }
			public bool felStockningBC { get; set; }
			public bool felStockningC { get; set; }
			public bool felStockningCD { get; set; }
			public bool felEjFrammeE { get; set; }
			public bool felKrockDE { get; set; }
			public bool felStockningDE { get; set; }
			public bool felEjFrammeD { get; set; }
			public bool felKrockDF { get; set; }
			public bool felEjtomE { get; set; }
			public bool felKrockEF { get; set; }
			public bool felKrockFG { get; set; }
			public bool felEjFrammeF { get; set; }

			public Model3DCollection MC { get; set; }
		};

		/// <summary>
		/// Clamps value into [min, max]; the end flags in simulate compare against the returned
		/// bounds with ==.
		/// </summary>
		public double limit(double value, double min, double max) {
			if (value < min)
				return min;
			if (value > max)
				return max;
			return value;
		}

		public void simulate(double dt)
		{
			bool prevtr11high = false;
			bool prevtr21high = false;
			double pos;
			simState news = new simState();

			// Check controls
			news.cylBpos = limit(state.cylBpos + Convert.ToInt32(cylBplus) * dt * 3 - Convert.ToInt32(!cylBplus) * dt * 4, 0, 12.9);
			news.cylCpos = limit(state.cylCpos - Convert.ToInt32(cylCplus) * dt * 3 + Convert.ToInt32(!cylCplus) * dt * 4, -10.8, 0);
			news.cylDpos = limit(state.cylDpos + Convert.ToInt32(cylDplus) * dt * 20 - Convert.ToInt32(!cylDplus) * dt * 30, 0, 90);
			news.cylEpos = limit(state.cylEpos + Convert.ToInt32(cylEplus) * dt * 3 - Convert.ToInt32(!cylEplus) * dt * 0, -18, 6);
			news.cylFpos = limit(state.cylFpos - Convert.ToInt32(cylFplus) * dt * 3 + Convert.ToInt32(!cylFplus) * dt * 4, -17, 0);
			news.cylGpos = limit(state.cylGpos - Convert.ToInt32(cylGplus) * dt * 3 + Convert.ToInt32(!cylGplus) * dt * 4, -40, 0);

			// Check collisions
			if (news.cylBpos > 4.9 && state.band2.Where(x => x < 10).Count() > 0) {
				news.cylBpos = 4.9;
				news.felStockningB = true;
				prevtr21high = true;
			}
			if (news.cylBpos > 0.9 && (state.band1.Where(x => x < 10).Count() > 0 || state.papperB.Where(x => x == 0).Count() > 0 && state.band2.Where(x => x < 10).Count() > 0)) {
				news.cylBpos = 0.9;
				news.felStockningB = true;
				prevtr11high = true;
				if (state.band2.Where(x => x < 10).Count() > 0)
					prevtr21high = true;
			}

			// C is held home while a stack sits in front of it (8 to 12), and B may only advance
			// as far as keeps stacks 4 apart. With stacks at 4 and 10, B stops at 0.9 + 10 - 4 =
			// 6.9.
			if (news.cylCpos < 0)
				if (state.papperB.Where(x => x > 8 && x < 12).Count() > 0) {
					news.cylCpos = 0;
					news.felStockningC = true;
					pos = 0.9 + state.papperB.Where(x => x > 8 && x < 12).First() - 4 * state.papperB.Where(x => x <= 8).Count();
					if (news.cylBpos > pos)
						news.cylBpos = pos;
				}
			// Each stack takes 4 of B's travel, and 4 more slots exist only while C is home and
			// empty. With C busy and one stack, B stops at 8.9.
			if (news.cylBpos > 12.9 + ((state.cylCpos < 0 || state.papperC > 0 ? 0 : 4) - state.papperB.Count) * 4) {
				news.cylBpos = 12.9 + ((state.cylCpos < 0 || state.papperC > 0 ? 0 : 4) - state.papperB.Count) * 4;
				news.felStockningBC = true;
			}

			if (clearAfter > 1)
				news.papperC = state.papperC;

			if (clearAfter > 2)
				news.papperD = state.papperD;

			if (clearAfter > 3)
				for (int i = 0; i < 4; i++) {
					news.papperE[i] = state.papperE[i];
					news.papperF[i] = state.papperF[i];
					if (clearAfter > 4)
						news.papperG[i] = state.papperG[i];
				}

			// F may move or hold a load only while E is down at -18; otherwise both keep last
			// step's positions.
			if (news.cylFpos < 0 || news.papperF[0] > 0) {
				if (news.cylEpos > -18) {
					news.felKrockEF = true;
					news.cylEpos = state.cylEpos;
					news.cylFpos = state.cylFpos;
				}
			}

			// Once F passes E's top layer, all of E's layers move onto F at once. If E is empty, F
			// instead takes D's load when D is at 90.
			if (news.cylFpos < 0 && news.papperE[0] > 0) {
				for (int i = 0; i < 4; i++)
					if (news.papperE[i] > 0 && news.cylFpos < -i * 4)
					{
						for (int stack = 0; stack < 4; stack++)
						{
							for (int sheet = 0; sheet < news.papperE[stack]; sheet++)
								news.papperF[sheet] = news.papperF[sheet] + 1;
							news.papperE[stack] = 0;
						}
						break;
					}
			}
			else if (news.cylFpos < 0 && news.cylDpos == 90 && news.papperD > 0)
			{
				news.papperF[0] = news.papperD;
				news.papperD = 0;
			}
			if (news.papperF[0] > 0)
			{
				// With G out or loaded, F's load may not go below -17, and both cylinders are
				// pulled back.
				if (news.papperG[0] > 0 || news.cylGpos < -2)
					if (Math.Min(news.cylFpos, state.posPapperF) - news.papperF[0] * 4 < -17)
					{
						news.felKrockFG = true;
						news.cylFpos = Math.Max(news.cylFpos, Math.Min(state.cylFpos, Math.Min(-17 + news.papperF[0] * 4, state.posPapperF)));
						news.cylGpos = Math.Max(news.cylGpos, Math.Min(state.cylGpos, -2));
					}
				news.posPapperF = Math.Min(state.posPapperF, news.cylFpos);
				// Handing the load to G writes posPapperG on the old state, so the G block below
				// starts it at -2 in this same step.
				if (news.posPapperF == -17)
				{
					for (int stack = 0; stack < 4; stack++)
					{
						for (int sheet = 0; sheet < news.papperF[stack]; sheet++)
							news.papperG[sheet] = news.papperG[sheet] + 1;
						news.papperF[stack] = 0;
					}
					state.posPapperG = -2;
				}
			}
			if (news.papperG[0] > 0)
			{
				news.posPapperG = Math.Min(news.cylGpos, state.posPapperG);
				for (int i = 0; i < 4; i++)
					news.deliverance += news.papperG[i];
				if (news.posPapperG == -40)
				{
					for (int i = 0; i < 4; i++)
						news.papperG[i] = 0;
					news.deliverNow = true;
				}
			}

			if (clearAfter > 0)
			{
				// B's pusher face is 0.9 ahead of the cylinder, and each stack is pushed to at
				// least 4 beyond the previous one. With B at 4.9 and stacks at 0 and 4, they
				// become 4 and 8. A stack reaching 12 while C moves enters C only if D is home and
				// empty; otherwise C is stopped.
				pos = Math.Max(news.cylBpos - 0.9, 0);
				// The SortedSet yields stacks in ascending position.
				foreach (double itemPos in state.papperB)
				{
					if (pos < itemPos)
						pos = itemPos;
					if (clearAfter < 2 && pos >= 12)
						break;
					if (news.cylCpos < 0 && pos >= 12)
					{
						if (news.cylDpos == 0 && news.papperD == 0)
						{
							news.papperC++;
						}
						else
						{
							news.felStockningCD = true;
							news.cylCpos = 0;
							news.papperB.Add(pos);
						}
					}
					else
					{
						news.papperB.Add(pos);
					}
					pos = pos + 4;
				}
			}
			if (news.papperC > 0)
			{
				// While D is out or loaded, C cannot carry its load past where it already got, and
				// D is held back unless past 29 degrees.
				if (news.cylDpos > 0 || news.papperD > 0)
					if (state.posPapperC < 0 || news.cylCpos < 0)
					{
						news.cylCpos = Math.Max(news.cylCpos, Math.Min(state.cylCpos, state.posPapperC));
						if (news.cylDpos < 29)
							news.cylDpos = state.cylDpos;
						news.felStockningCD = true;
					}
				news.posPapperC = Math.Min(news.cylCpos, state.posPapperC);
				if (news.posPapperC <= -10.8)
				{
					news.papperD = news.papperC;
					news.papperC = 0;
					news.posPapperC = 0;
				}
			}

			if (news.papperD > 0)
			{
				// Height of the load's edge as D turns: 2.36 at 0 degrees and -6 at 90, crossing
				// zero a little above 21.4. E's top is at cylEpos plus 6 per layer minus 6, so an
				// empty E at 6 meeting D at 90 is pushed down to 0.
				pos = 2.36 * Math.Cos(news.cylDpos * Math.PI / 180.0) - 6 * Math.Sin(news.cylDpos * Math.PI / 180.0);
				if (pos < 0) {
					if (news.cylEpos + news.papperE[0] * 6 - 6 > pos)
					{
						bool collided = false;
						// If E is being raised or F is in the way, D is held at no less than 21.4,
						// and a full E jams D there too; otherwise E yields to the load.
						if (cylEplus)
						{
							news.felKrockDE = collided = true;
							news.cylDpos = Math.Max(21.4, state.cylDpos);
							news.cylEpos = 6 - news.papperE[0] * 6 + pos;
						}
						if (news.cylFpos < 0 || news.papperF[0] > 0)
						{
							news.felKrockDF = collided = true;
							news.cylDpos = Math.Max(21.4, state.cylDpos);
							news.cylFpos = state.cylFpos;
						}
						if (!collided)
						{
							if (news.papperE[0] == 4)
							{
								news.felStockningDE = true;
								news.cylDpos = 21.4;
							}
							else
							{
								news.cylEpos = 6 - news.papperE[0] * 6 + pos;
							}
						}
					}
					else if ((news.cylEpos + news.papperE[0] * 6) - 6 < pos && cylDplus)
					{
						news.felEjFrammeE = true;
					}
				}
				// At 90 degrees the D load is stacked onto E, unless E was not up to meet it.
				if (news.cylDpos == 90 && !news.felEjFrammeE)
				{
					for (int sheet = 0; sheet < news.papperD; sheet++)
						news.papperE[sheet] = news.papperE[sheet] + 1;
					news.papperD = 0;
				}
			}

			if (news.papperE[0] > 0 && cylEplus)
			{
				news.felEjtomE = true;
				news.cylEpos = state.cylEpos;
			}

			if (clearAfter > 0)
			{
				// Items move 3 per second, keep 10 apart and are held when B blocked them above.
				// While B or a stack occupies the drop point the floor is 0, so the lead item
				// stops at 10. Otherwise it passes 0 and becomes a stack at 0; band2 drops its
				// stacks at 4.
				pos = ((news.cylBpos > 0.9 || news.papperB.Where(x => x < 4).Count() > 0) ? 0 : -10);
				foreach (double itemPos in state.band1)
				{
					double newPos = ((itemPos < 10 && prevtr11high) ? itemPos : (itemPos - 3 * dt));
					if (newPos < pos + 10)
						newPos = pos + 10;
					if (newPos > 0)
						news.band1.Add(newPos);
					else
						news.papperB.Add(0);
					pos = newPos;
				}
				news.posBand1 = pos / 10;
				if (pos < 50)
					pos = 50;
				// Each new item goes 10 behind the last one, and never nearer than 60.
				while (createA-- > 0)
				{
					news.band1.Add(pos += 10);
					news.posBand1 = pos / 10;
				}

				pos = ((news.cylBpos > 4.9 || news.papperB.Where(x => x > 0 && x < 8).Count() > 0) ? 0 : -10);
				foreach (double itemPos in state.band2)
				{
					double newPos = ((itemPos < 10 && prevtr21high) ? itemPos : (itemPos - 3 * dt));
					if (newPos < pos + 10)
						newPos = pos + 10;
					if (newPos > 0)
						news.band2.Add(newPos);
					else
						news.papperB.Add(4);
					pos = newPos;
				}
				news.posBand2 = pos / 10;
				if (pos < 50)
					pos = 50;
				while (createB-- > 0)
				{
					news.band2.Add(pos += 10);
					news.posBand2 = pos / 10;
				}

			}

			// Sensors fire for stacks near each drop point and for conveyor items between 18 and
			// 28.4.
			news.tr11 = news.papperB.Where(x => x < 2.2).Count() > 0;
			news.tr21 = news.papperB.Where(x => x > 1.8 && x < 6.2).Count() > 0;
			news.tr12 = news.band1.Where(x => x > 18 && x < 28.4).Count() > 0;
			news.tr22 = news.band2.Where(x => x > 18 && x < 28.4).Count() > 0;

			news.cylBb = news.cylBpos == 0;
			news.cylBf = news.cylBpos == 12.9;
			news.cylCb = news.cylCpos == 0;
			news.cylCf = news.cylCpos == -10.8;
			news.cylDb = news.cylDpos == 0;
			news.cylDf = news.cylDpos == 90;
			news.cylEb = news.cylEpos == -18;
			news.cylEf = news.cylEpos == 6;
			news.cylFb = news.cylFpos == 0;
			news.cylFf = news.cylFpos == -17;
			news.cylGb = news.cylGpos == 0;
			news.cylGf = news.cylGpos == -40;

			// Flags when D is not fully out while F holds a load, and when F is not fully down
			// while the G load is still above -24.
			news.felEjFrammeD = !news.cylDf && news.papperF[0] != 0;
			news.felEjFrammeF = !news.cylFf && news.papperG[0] != 0 && news.posPapperG >= -24;

			state = news;
			OnPropertyChanged("state");
		}

		public drarevan3d model3d { get; private set; }

		public void reset()
		{
			// E starts at 6, the end flagged by cylEf; everything else starts at zero.
			state = new simState();
			state.cylEpos = 6;
			OnPropertyChanged("state");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// There are no subscribers while the constructor's reset runs, so that first notification
		/// goes nowhere.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	};
}
