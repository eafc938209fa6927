using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Test3DChart
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();

            //Assign current property inputs
            textBox1.Text = wPF3DChart1.XValuesInput;
            textBox2.Text = wPF3DChart1.YValuesInput;
            textBox3.Text = wPF3DChart1.ZValuesInput;
            textBox4.Text = wPF3DChart1.ChartTitle;
            textBox5.Text = wPF3DChart1.ZValuesColor;
            textBox6.Text = wPF3DChart1.XAxisColor;
            textBox7.Text = wPF3DChart1.YAxisColor;
            // Set the range before the value: the slider clamps Value to Minimum..Maximum, so a
            // MouseSens outside 1..20 would be coerced.
            slider1.Minimum = 1;
            slider1.Maximum = 20;
            slider1.Value = wPF3DChart1.MouseSens;

            //Bind control inputs to 3DChart
            Binding b0 = new Binding("Value");
            b0.Source = slider1;
            b0.Mode = BindingMode.TwoWay;
            // SetBinding pushes the slider's current value into the chart at once, so the slider
            // must already hold MouseSens.
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.MouseSensProperty, b0);

            // The text boxes were filled from the chart first, so each binding pushes back the
            // chart's own values rather than empty text.
            Binding b1 = new Binding("Text");
            b1.Source = textBox1;
            b1.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.XValuesInputProperty, b1);

            Binding b2 = new Binding("Text");
            b2.Source = textBox2;
            b2.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.YValuesInputProperty, b2);

            Binding b3 = new Binding("Text");
            b3.Source = textBox3;
            b3.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.ZValuesInputProperty, b3);

            Binding b4 = new Binding("Text");
            b4.Source = textBox4;
            b4.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.ChartTitleProperty, b4);

            Binding b5 = new Binding("Text");
            b5.Source = textBox5;
            b5.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.ZValuesColorProperty, b5);

            Binding b6 = new Binding("Text");
            b6.Source = textBox6;
            b6.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.XAxisColorProperty, b6);

            Binding b7 = new Binding("Text");
            b7.Source = textBox7;
            b7.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.YAxisColorProperty, b7);

            //Assign "Hide Chart" radiobutton to "HideChart" property in WPF3DChart1 instance
            //NOTE: radiobutton2.IsChecked must be explicitly set to TRUE for default state to act
            //      upon the WPF3DChart1 instance on Window1 startup based on this binding!
            radioButton2.IsChecked = true;
            // The binding is created after the checked state is set, so the chart takes its
            // initial HideChart from radioButton1's state at this point.
            Binding b8 = new Binding("IsChecked");
            b8.Source = radioButton1;
            b8.Mode = BindingMode.TwoWay;
            wPF3DChart1.SetBinding(Wpf3DChartTutorial.WPF3DChart.HideChartProperty, b8);

        }

        /// <summary>
        /// General update function to execute 
        /// </summary>
        public void Update()
        {

            //Assign values from text boxes to the 3DChart.
            wPF3DChart1.XValuesInput = textBox1.Text;
            // Only the X, Y, Z values and the title are copied here; the colors rely on their
            // bindings alone.
            wPF3DChart1.YValuesInput = textBox2.Text;
            wPF3DChart1.ZValuesInput = textBox3.Text;
            wPF3DChart1.ChartTitle = textBox4.Text;

            //Update the chart.

            wPF3DChart1.Update();
        }

        //Setup key events such that pressing enter will automatically update this Window1 instance
        protected override void OnKeyUp(System.Windows.Input.KeyEventArgs e)
        {
            // KeyUp bubbles to the window, so Return in any child control triggers an update.
            if (e.Key == Key.Return)
                Update();

            base.OnKeyUp(e);
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Update();
        }
    }
}
