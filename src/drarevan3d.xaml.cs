/*
 * Draws a 3D view of a paper-handling simulation and keeps it in step with a drarevanSim. The
 * constructor attaches transforms to the XAML parts and binds their offsets, angle and a paper
 * group to paths under this object's own state property. When the sim reports a new state, one
 * update per batch of changes is queued on the dispatcher. That update rebuilds all paper models
 * into a fresh collection, recolours the LED materials, then publishes the snapshot so every
 * binding re-reads at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace drarevan {
    /// <summary>
    /// Interaction logic for drarevan3d.xaml
    /// </summary>
    public partial class drarevan3d : ModelVisual3D, INotifyPropertyChanged {
        /// <summary>
        /// Set while an update_state call is queued, so a burst of sim notifications queues only
        /// one rebuild.
        /// </summary>
        public bool state_dirty;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Snapshot last applied on the UI thread, and the root of every binding path; its setter
        /// raises nothing itself.
        /// </summary>
        public drarevanSim.simState state {
            get;
            set;
        }

        public drarevanSim Sim {
            get;
            set;
        }

        TranslateTransform3D cylBtransform = new TranslateTransform3D();
        TranslateTransform3D cylCtransform = new TranslateTransform3D();
        RotateTransform3D cylDtransform = new RotateTransform3D();
        /// <summary>
        /// Starts at 45 degrees about the negative X axis until the binding to cylDpos supplies the
        /// angle.
        /// </summary>
        AxisAngleRotation3D cylDrotation = new AxisAngleRotation3D(new Vector3D(-1, 0, 0), 45);
        TranslateTransform3D cylEtransform = new TranslateTransform3D();
        TranslateTransform3D cylFtransform = new TranslateTransform3D();
        TranslateTransform3D cylGtransform = new TranslateTransform3D();

        /// <summary>
        /// These emissive layers are appended to the LED spheres' materials, and update_state
        /// switches them between lime (on) and black (off).
        /// </summary>
        EmissiveMaterial LED11 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LED12 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LED21 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LED22 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LEDB0 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LEDB1 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LEDC0 = new EmissiveMaterial(Brushes.Lime);
        EmissiveMaterial LEDC1 = new EmissiveMaterial(Brushes.Lime);

        /// <summary>
        /// Holds one group per paper; its Children are swapped for state.MC on each update.
        /// </summary>
        Model3DGroup mg = new Model3DGroup();

        public drarevan3d(drarevanSim sim) {
            Sim = sim;
            InitializeComponent();
            // This 0.25 downward offset stays on the template and combines with each copy's own
            // group transform.
            papper1.Transform = new TranslateTransform3D(0, -0.25, 0);

            // The template is taken out of the scene so only the positioned copies from addPaper
            // are drawn, all inside mg.
            __AllModelsGroup.Children.Remove(papper1);
            __AllModelsGroup.Children.Add(mg);

            push1.Transform = cylBtransform;
            BindingOperations.SetBinding(cylBtransform, TranslateTransform3D.OffsetXProperty, GetSimBind("state.cylBpos"));
            push2.Transform = cylCtransform;
            BindingOperations.SetBinding(cylCtransform, TranslateTransform3D.OffsetZProperty, GetSimBind("state.cylCpos"));
            rotera.Transform = cylDtransform;
            cylDtransform.Rotation = cylDrotation;
            // Strange. The model is modelede around the point far above the origin.
            // That point was choosen because it is the center for the rotation (circle arc) of delcending spindle D.
            // The center might be the point raight above that point. However not when I run the simulator...
            cylDtransform.CenterZ = -16.8;
            cylDtransform.CenterY = 1.2;

            // The angle is in degrees, so cylDpos is read as degrees of swing.
            BindingOperations.SetBinding(cylDrotation, AxisAngleRotation3D.AngleProperty, GetSimBind("state.cylDpos"));
            push3.Transform = cylEtransform;
            BindingOperations.SetBinding(cylEtransform, TranslateTransform3D.OffsetZProperty, GetSimBind("state.cylEpos"));
            push4.Transform = cylFtransform;
            BindingOperations.SetBinding(cylFtransform, TranslateTransform3D.OffsetXProperty, GetSimBind("state.cylFpos"));
            plat010.Transform = cylGtransform;
            // Both plates share one transform instance, so they move together with cylGpos.
            plat011.Transform = cylGtransform;
            BindingOperations.SetBinding(cylGtransform, TranslateTransform3D.OffsetZProperty, GetSimBind("state.cylGpos"));
            ((MaterialGroup)Sphere004.Material).Children.Add(LED11);
            ((MaterialGroup)Sphere001.Material).Children.Add(LED12);
            ((MaterialGroup)Sphere003.Material).Children.Add(LED21);
            ((MaterialGroup)Sphere002.Material).Children.Add(LED22);
            ((MaterialGroup)Sphere005.Material).Children.Add(LEDB0);
            ((MaterialGroup)Sphere006.Material).Children.Add(LEDB1);
            ((MaterialGroup)Sphere007.Material).Children.Add(LEDC0);
            ((MaterialGroup)Sphere008.Material).Children.Add(LEDC1);
            BindingOperations.SetBinding(mg, Model3DGroup.ChildrenProperty, GetSimBind("state.MC"));
            Sim.PropertyChanged += new PropertyChangedEventHandler(Sim_PropertyChanged);
        }

        /// <summary>
        /// Wraps the shared papper1 model in a new group placed by X, Z and rot, and adds it to
        /// n.MC, so n.MC must already exist.
        /// </summary>
        public void addPaper(drarevanSim.simState n, double X, double Z, double rot, bool highlight) {
            Model3DGroup c = new Model3DGroup();
            if (rot == 0) {
                // Flat papers are lifted 0.2 in Y when Z is positive.
                c.Transform = new TranslateTransform3D(X, Z > 0 ? 0.2 : 0, Z);
            } else {
                Transform3DGroup grp = new Transform3DGroup();
                // It rotates about (0, 1.2, -6.2) and then translates. With Z = -10.8 this works
                // out to a swing about (X, 1.2, -17.0).
                grp.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(-1, 0, 0), rot), 0, 1.2, -6.2));
                grp.Children.Add(new TranslateTransform3D(X, 0, Z));
                c.Transform = grp;
            }
            c.Children.Add(papper1);
            n.MC.Add(c);
        }

        void Sim_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(e.PropertyName == "state") {
                // Later notifications are dropped until the queued update clears the flag.
                if(!state_dirty) {
                    state_dirty = true;
                    // we don't want to do all this stuff from the drarevanSim.thread...
                    Dispatcher.BeginInvoke(new fn(update_state));
                }
                
            }
        }

        delegate void fn();

        void update_state() {
            // Cleared first, so a change that arrives during this rebuild queues another one.
            state_dirty = false;
            drarevanSim.simState s = Sim.state;
            // It is better to set up all the papers in the model, and then make them visible, than to add them one by one to the vision.

            // build the model
            s.MC = new Model3DCollection();
            for(int i = 0; i < 4; i++) {
                // Papers are laid right to left from this start, capped by posPapperF + 28. For
                // example, papperF[i] = 3 and posPapperF = 0 gives min(28, 24) = 24, so the papers
                // land at X = 20, 16 and 12 on row Z = -10.8 - i*6.
                double lastX = Math.Min(s.posPapperF + 28, (s.papperF[i] * 4) + 12);
                for(int ii = s.papperF[i]; ii > 0; ii--) {
                    addPaper(s, lastX -= 4, -10.8 - i * 6, 90, true);
                }
                for(int ii = 0; ii < s.papperG[i]; ii++) {
                    addPaper(s, 7 - i * 4, s.posPapperG - ii * 6 - 8.8, 90, false);
                }
                for(int ii = 0; ii < s.papperE[i]; ii++) {
                    // Rows below papperD follow cylEpos, offset by papperE[0]; the others stack
                    // back from -10.8 in steps of 6. For example, cylEpos = 0, papperE[0] = 2 and
                    // ii = 0 give Z = 6 - 10.8 = -4.8.
                    addPaper(s, 12 + i * 4, (i < s.papperD ? s.cylEpos + ((s.papperE[0] - 1) - ii) * 6 : -ii * 6) - 10.8, 90, false);
                }
            }
            for(int i = 0; i < s.papperC; i++) {
                addPaper(s, 12 + i * 4, s.posPapperC, 0, false);
            }
            for(int i = 0; i < s.papperD; i++) {
                // Papers in D take cylDpos as their tilt, so they turn with the arm.
                addPaper(s, 12 + i * 4, -10.8, s.cylDpos, true);
            }
            foreach(double Xpos in s.papperB) {
                addPaper(s, Xpos, 0, 0, false);
            }
            foreach(double Zpos in s.band1) {
                // The loop stops at the first position past 100, and entries after it are not
                // drawn even if they are smaller.
                if(Zpos > 100) break;
                addPaper(s, 0, Zpos, 0, false);
            }
            foreach(double Zpos in s.band2) {
                if(Zpos > 100) break;
                addPaper(s, 4, Zpos, 0, false);
            }
            LED11.Color = s.tr11 ? Colors.Lime : Colors.Black;
            LED12.Color = s.tr12 ? Colors.Lime : Colors.Black;
            LED21.Color = s.tr21 ? Colors.Lime : Colors.Black;
            LED22.Color = s.tr22 ? Colors.Lime : Colors.Black;
            LEDB0.Color = s.cylBb ? Colors.Lime : Colors.Black;
            LEDB1.Color = s.cylBf ? Colors.Lime : Colors.Black;
            LEDC0.Color = s.cylCb ? Colors.Lime : Colors.Black;
            LEDC1.Color = s.cylCf ? Colors.Lime : Colors.Black;

            state = s;
            // Raising this makes every binding re-read its state path, including state.MC, which
            // replaces mg's children.
            OnPropertyChanged("state");
        }

        public Binding GetSimBind(string path) {
            // The source is this view rather than the sim, so bound values change only when
            // update_state publishes.
            return new Binding(path) { Source = this };
        }

        /// <summary>
        /// Loads only the XAML: Sim stays null, and no transforms, bindings or sim subscription are
        /// set up.
        /// </summary>
        public drarevan3d() {
            InitializeComponent();
        }
    }
}
