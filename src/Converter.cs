/*
 * Three WPF binding converters turn a bound value into a computed number, and a small stack
 * machine evaluates postfix expressions for two of them. Multiply scales a value by an optional
 * factor passed as the converter parameter. Calc and MCalc take an expression as the parameter and
 * choose an evaluator by whether it contains '$': with it the Calculator class is used, otherwise
 * RPNCalculator. Calc and Multiply return the number as a string in the binding's culture, while
 * MCalc returns the double itself. All three are one-way, and converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace PfsCtrl
{
    public class Multiply : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both the value and the factor are written and parsed in invariant culture, and the
            // result is formatted in the culture the binding converts it back with.
            double val = double.Parse(System.Convert.ToString(value, CultureInfo.InvariantCulture.NumberFormat), CultureInfo.InvariantCulture.NumberFormat);
            // Without a parameter the value is only reformatted, so 2.5 gives "2.5". With
            // parameter "3" it gives 7.5, which a culture with a decimal comma shows as "7,5".
            if (parameter != null)
            {
                double multiplier = double.Parse(parameter.ToString(), CultureInfo.InvariantCulture.NumberFormat);
                val = val * multiplier;
            }
            return val.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class Calc : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string expr = (string)parameter;
            if (expr.Contains("$"))
            {
                Calculator cal = new Calculator(); 
                double val = cal.Calculate(null, (string)value, expr);
                return val.ToString(culture);
            }
            else
            {
                RPNCalculator rpncal = new RPNCalculator();
                double val = rpncal.Calculate(null, (string)value, expr);
                return val.ToString(culture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class MCalc : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first bound value must already be a string; otherwise the result is 0.0 and the
            // expression is never read.
            if (!(values[0] is string))
                return 0.0;
            
            string expr = (string)parameter;
            if (expr.Contains("$"))
            {
                Calculator cal = new Calculator();
                // The bound values go in as the array and the single value is left empty. In
                // RPNCalculator a bare '@' then pushes 0.0, so expressions here refer to values by
                // number.
                return cal.Calculate(values, "", expr);
            }

            RPNCalculator rpncal = new RPNCalculator();
            return rpncal.Calculate(values, "", expr);
            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    // A simple RPN expression evaluator
    public class RPNCalculator
    {
        /// <summary>
        /// _sp indexes the top of the four-slot stack, and -1 means empty; a new instance is made
        /// for each conversion.
        /// </summary>
        private double[] _stack;
        private int _sp;

        public RPNCalculator()
        {
            _stack = new Double[4];
            _sp = -1;
        }

        public double Calculate(object[] values, string value, string expr)
        {
            double val = 0.0;

            if (values == null)
            {
                if (String.IsNullOrEmpty(value))
                    return 0.0;

                _stack[++_sp] = Double.Parse(value, CultureInfo.InvariantCulture.NumberFormat);
                val = _stack[0];
            }

            string [] terms = expr.Split('_');
            for (int i = 0; i < terms.Length; i++)
            {
                switch (terms[i])
                {
                    case "*":
                        double r = _stack[_sp--];
                        _stack[_sp] *= r;
                        break;
                    case "+":
                        double r1 = _stack[_sp--];
                        _stack[_sp] += r1;
                        break;
                    case "-":
                        double r2 = _stack[_sp--];
                        _stack[_sp] -= r2;
                        break;
                    case "/":
                        double r3 = _stack[_sp--];
                        _stack[_sp] /= r3;
                        break;
                    case "@":
                        _stack[++_sp] = val;
                        break;

                    default:
                        if (terms[i].StartsWith("@"))
                        {
                            // @n pushes bound value n, counting from 1. An empty string or a value
                            // that is not yet a string counts as 0 and an out-of-range n pushes
                            // nothing.
                            int n = int.Parse(terms[i].Substring(1));
                            if (n > 0 && n <= values.Length)
                            {
                                string sval = values[n - 1] as string;
                                double v = 0.0;
                                if (!String.IsNullOrEmpty(sval))
                                    v = Double.Parse(sval, CultureInfo.InvariantCulture.NumberFormat);
                                _stack[++_sp] = v;
                            }
                        }
                        else
                            _stack[++_sp] = Double.Parse(terms[i], CultureInfo.InvariantCulture.NumberFormat);
                        break;
                 }
            }

            return _stack[_sp];
        }
    }

    
}
