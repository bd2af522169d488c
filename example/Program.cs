/*
 * Builds a WPF window whose Viewport3D holds a camera, one directional light and the simulator's
 * model. It then drives the simulator from a dispatcher timer and the keyboard. Each tick advances
 * the simulator and writes the names of its active fault flags into the title. Key presses only
 * set the simulator's input fields or reset it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace drarevan
{
	// Plays the controller program: starts the simulator, shows its 3D view and steps it every 50 ms.
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			drarevanSim sim = new drarevanSim();
			Viewport3D view = new Viewport3D();
			view.Camera = new PerspectiveCamera(new Point3D(140, 80, 25), new Vector3D(-130, -84, 0), new Vector3D(0, 1, 0), 60);
			view.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Colors.White, new Vector3D(-1, -2, -1)) });
			view.Children.Add(sim.model3d);
			Window window = new Window { Title = "drarevan", Content = view, Width = 1024, Height = 768 };

			DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
			timer.Tick += (sender, e) =>
			{
				// The 0.05 s step matches the 50 ms interval, so simulated time keeps pace with
				// the timer.
				sim.simulate(0.05);
				// Reflection collects every state property whose name starts with "fel" and whose
				// value is true.
				window.Title = "drarevan " + string.Join(" ", sim.state.GetType().GetProperties()
					.Where(p => p.Name.StartsWith("fel") && (bool)p.GetValue(sim.state, null)).Select(p => p.Name));
			};
			timer.Start();

			window.KeyDown += (sender, e) =>
			{
				switch (e.Key)
				{
					case Key.D1: sim.createA = 1; break;
					case Key.D2: sim.createB = 1; break;
					case Key.B: sim.cylBplus = !sim.cylBplus; break;
					case Key.C: sim.cylCplus = !sim.cylCplus; break;
					case Key.D: sim.cylDplus = !sim.cylDplus; break;
					case Key.E: sim.cylEplus = !sim.cylEplus; break;
					case Key.F: sim.cylFplus = !sim.cylFplus; break;
					case Key.G: sim.cylGplus = !sim.cylGplus; break;
					case Key.R: sim.reset(); break;
				}
			};
			new Application().Run(window);
		}
	}
}
