/*
 * Builds a trend report for one client's body-composition results. The constructor fills the
 * header fields from settings and loads the client's sessions, keeping one measurement per
 * session. It binds up to 20 results to line and stacked-area chart series. It then adds a table
 * built by CreateDataTable, which thins the results with CondenseData to fit a column limit and
 * fills each cell through AddCellToGrid. Any exception while loading is logged, and the report
 * stays filled only up to the step that failed.
 */
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace JalneLor.ReportsV2.Trendy
{
    public partial class BasicTrend : UserControl
    {
        internal List<Session> SessionsList
        {
            get;
        }
        internal BasicTrend( int clientId )
        {
            InitializeComponent( );
            // A clientId of zero leaves the control with only what InitializeComponent set up: no
            // header texts, series or table.
            if ( clientId == 0 ) { return; }
            try
            {
                txtDate.Text = DateTime.Now.ToString( "dd. MMMM yyyy" );
                txtClient.Text = JalneLor.Model.Sessions.Client?.PrivateData?.Identifier;
                string companyName = JalneLor.Model.DBSettings.GetKey( "PNAME" );
                string companyAddress = JalneLor.Model.DBSettings.GetKey( "PADRESA" );
                var logo = JalneLor.Model.DBSettings.GetImage( "LOGO" );
                imgCompany.Source = logo;
                txtCompanyDetails.Text = companyName + "\n\n" + companyAddress;

                using BTModelBase model = DB.GetModel( );
                // For each session, ordered by Date, this picks the non-Smazano BIA with the
                // highest Priority and pairs it with its GetBiaResults output. TakeLast keeps the
                // 20 most recent pairs before pairs with null results are dropped, so fewer than
                // 20 can remain.
                var sessions = model.Sessions
                    .Where( x => x.Client.Id == clientId && x.BIAs.Any( y => !y.Smazano ) )
                    .Include( x => x.BIAs )
                    .Include( x => x.Client )
                    .OrderBy( x => x.Date )
                    .ToList( )
                    .Select( x => x.BIAs.Where( y => !y.Smazano ).OrderByDescending( y => y.Priority ).FirstOrDefault( ) )
                    .Where( x => x != null )
                    .ToList( )
                    .Select( x => ( x, x.GetBiaResults( ) ) )
                    .TakeLast( 20 )
                    .Where( x => x.Item2 != null )
                    .ToList( );
                // A trend needs at least two points; with fewer, the charts and table are left
                // empty.
                if ( sessions.Count( x => x.Item2 != null ) < 2 ) { return; }
                // The axis gets 60% headroom above the heaviest result, e.g. a maximum weight of
                // 80 kg gives an axis maximum of 128.
                var maxWeight = sessions.Select( x => ( x.Item1, x.Item2.Weight ) ).Max( x => x.Item2 );
                pAxisY1a.Maximum = maxWeight * 1.6;
                // X values come from the measurement's Time, converted to the numeric scale that
                // OxyPlot date axes use.
                var muscle = sessions.Select( x => new OxyPlot.DataPoint( OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), x.Item2.Muscle ) ).ToList( );
                var weight = sessions.Select( x => new OxyPlot.DataPoint( OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), x.Item2.Weight ) ).ToList( );
                // The FFM band runs from zero up to FFM.
                var ffm = sessions.Select( x => new AreaPoint( ) { X = OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), Y = 0, Y2 = x.Item2.FFM } ).ToList( );
                // The fat band is stacked on the FFM band, e.g. FFM 55 and Fat 20 draw a band from
                // 55 to 75, so its top edge is the sum of the two.
                var fat = sessions.Select( x => new AreaPoint( ) { X = OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), Y = x.Item2.FFM, Y2 = x.Item2.FFM + x.Item2.Fat } ).ToList( );
                seriesMuscle2.ItemsSource = muscle;
                seriesFFM.ItemsSource = ffm; seriesFat.ItemsSource = fat;
                seriesKg.ItemsSource = weight;
                // The table is capped at 10 measurement columns and placed in row 1 of
                // contentGrid, below the charts.
                var data = CreateDataTable( sessions.Select( x => x.Item2 ), 10 );
                Grid.SetRow( data, 1 );
                contentGrid.Children.Add( data );
                // These two series are explicitly sorted by X before binding.
                var vFat = sessions.Select( x => new OxyPlot.DataPoint( OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), x.Item2.VisceralFat ) ).OrderBy( x => x.X ).ToList( );
                var met = sessions.Select( x => new OxyPlot.DataPoint( OxyPlot.Axes.DateTimeAxis.ToDouble( x.Item1.Time ), x.Item2.MetabolicAge ) ).OrderBy( x => x.X ).ToList( );
                seriesVfat.ItemsSource = vFat;
                seriesMetAge.ItemsSource = met;
                seriesFFM.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
                seriesFat.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
                // Passing true makes both plots re-read their bound ItemsSource data before
                // redrawing.
                plot_1.InvalidatePlot( true ); plot_2.InvalidatePlot( true );
            }
            catch ( Exception ex )
            {
                Errors.Log( "basic trends", ex, true );
            }
        }
        /// <summary>
        /// maxColumns is first clamped to the number of results. For example, 15 results with a
        /// limit of 10 are condensed to the first result, 8 middle results and the last result.
        /// With 5 results the limit becomes 5 and CondenseData returns all of them.
        /// </summary>
        private System.Windows.Controls.Grid CreateDataTable( IEnumerable<JalneLor.Device.BIADataResults> data, int maxColumns )
        {
            maxColumns = Math.Min( maxColumns, data.Count( ) );
            data = CondenseData( data, maxColumns - 2 ).ToList( );

            Grid grid = new Grid( );

            string[] headers = { "Datum", "Hmotnost", "Kost. Svaly", "Tuk", "ATH/FFM", "Visc. Tuk", "Met. Věk" };
            // There is one row per header; row 0 carries the dates and the rows below it carry the
            // values.
            for ( int i = 0; i < headers.Length; i++ ) { grid.RowDefinitions.Add( new RowDefinition( ) ); }

            // Column 0 holds the row headers, and measurement columns start at index 1.
            grid.ColumnDefinitions.Add( new ColumnDefinition( ) );
            for ( int i = 0; i < maxColumns; i++ )
            {
                grid.ColumnDefinitions.Add( new ColumnDefinition( ) );
            }

            for ( int c = 0; c < maxColumns; c++ )
            {
                AddCellToGrid( grid, 0, c + 1, data.ElementAt( c ).Date.ToString( "dd.MM.yyyy\nHH:mm" ) );
            }

            for ( int r = 0; r < headers.Length; r++ )
            {
                AddCellToGrid( grid, r, 0, headers[ r ], true );
            }

            // Row 0 was already filled with dates, so values start at row 1.
            for ( int r = 1; r < headers.Length; r++ )
            {
                for ( int c = 0; c < maxColumns; c++ )
                {
                    var res = data.ElementAt( c );
                    string cellText = r switch
                    {
                        1 => $"{res.Weight:0.0} kg",
                        2 => $"{res.Muscle:0.0} kg",
                        3 => $"{res.Fat:0.0} kg",
                        4 => $"{res.FFM:0.0} kg",
                        5 => $"{res.VisceralFat:0} cm2",
                        6 => $"{res.MetabolicAge:0} let",
                        _ => string.Empty
                    };
                    AddCellToGrid( grid, r, c + 1, cellText );
                }
            }

            return grid;
        }
        private void AddCellToGrid( Grid grid, int row, int col, string text, bool isHeader = false )
        {
            // Only the outer left and top edges get a full 1 on the left and top sides, because
            // every neighbouring cell already draws a right and bottom edge of 1. Inner lines
            // therefore come out 1.5 thick.
            Thickness borderThickness = new Thickness( col == 0 ? 1 : 0.5, row == 0 ? 1 : 0.5, 1, 1 );
            Border border = new Border( ) { BorderThickness = borderThickness, BorderBrush = Brushes.Black };
            TextBlock textBlock = new TextBlock( ) { Text = text, TextAlignment = TextAlignment.Center, Margin = new Thickness( 5 ), VerticalAlignment = VerticalAlignment.Center };
            border.Child = textBlock;
            if ( isHeader )
            {
                textBlock.FontWeight = System.Windows.FontWeights.Bold;
            }
            // Only the date cells contain a line break; they wrap at a smaller font to fit both
            // lines.
            if ( text.Contains( '\n' ) )
            {
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.FontSize = 8;
            }
            Grid.SetRow( border, row );
            Grid.SetColumn( border, col );
            grid.Children.Add( border );
        }
        /// <summary>
        /// Keeps the first and last results and reduces the ones between them to N by repeatedly
        /// removing the one whose neighbours are closest together in Date. Order is preserved.
        /// </summary>
        internal IEnumerable<JalneLor.Device.BIADataResults> CondenseData( IEnumerable<JalneLor.Device.BIADataResults> data, int N )
        {
            // The data is returned unchanged when there is nothing between the ends to drop or
            // when the middle already fits in N.
            if ( data.Count( ) <= 2 || N >= data.Count( ) - 2 )
            {
                return data;
            }

            var keep = data.First( );
            var keep2 = data.Last( );
            var middle = data.Skip( 1 ).Take( data.Count( ) - 2 ).ToList( );
            while ( middle.Count > N )
            {
                int removeIndex = 0;
                TimeSpan minDifference = TimeSpan.MaxValue;

                // Only inner items of middle are candidates. For example, with days 1, 2, 3, 10
                // the gaps are 2 for index 1 and 8 for index 2, so day 2 is removed. When middle
                // has two items or fewer, no gap is measured and index 0 is removed.
                for ( int i = 1; i < middle.Count - 1; i++ )
                {
                    TimeSpan timeDifference = middle[ i + 1 ].Date - middle[ i - 1 ].Date;

                    if ( timeDifference < minDifference )
                    {
                        removeIndex = i;
                        minDifference = timeDifference;
                    }
                }

                middle.RemoveAt( removeIndex );
            }

            return new[ ] { keep }.Concat( middle ).Concat( new[ ] { keep2 } );
        }
    }
}
