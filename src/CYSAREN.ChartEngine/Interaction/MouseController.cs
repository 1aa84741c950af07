namespace CYSAREN.ChartEngine.Interaction;

class MouseController
{
}
