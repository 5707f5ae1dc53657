namespace CalvaVex;

// One government photo requirement: the shape and placement a correct shot must have.
internal sealed record IdGuide(string Name,
                               double Chin,
                               double HeadMin, double HeadMax,  // acceptable head height as a share of image height
                               double EyesTop, double EyesBottom, // level of the eyes (eye line), from the top
                               string Rules)
{

    // The official rules for a size name, or null when the size has none.
    public static IdGuide? For(string sizeName) =>
        sizeName.StartsWith("Passport (US)")
            ? new IdGuide("US passport",
                // US passport 2 x 2 in: head (chin to top of hair) 1–1⅜ in;
                // the eyes 1⅛–1⅜ in from the bottom. In a square image the eye
                // line is 1 − 1⅜/2 = 0.31 down and 1 − 1⅛/2 = 0.44 down.
                0.8, 0.50, 0.69,
                0.31, 0.44,
                "US passport 2 × 2 in: head (chin to top of hair) 1–1⅜ in, eyes 1⅛–1⅜ in from the bottom; facing the camera, plain white or off-white background, no glasses.")
            : sizeName.StartsWith("Passport / ID")
            ? new IdGuide("EU / UK passport",
                // 35 x 45 mm: chin to top of head 29-34 mm, centred in the
                // frame, eyes open and level.
                0.88, 0.64, 0.76,
                0.34, 0.46,
                "35 × 45 mm: head (chin to crown) 29–34 mm, centred, eyes open and level; plain light background, neutral expression, nothing covering the face.")
            : sizeName.StartsWith("Passport (Canada)")
            ? new IdGuide("Canada passport",
                // 50 x 70 mm: face (chin to crown) 31-36 mm, centred.
                0.70, 0.44, 0.51,
                0.34, 0.44,
                "Canada 50 × 70 mm: face (chin to crown) 31–36 mm, centred; plain white or light background, neutral expression, uniform lighting.")
            : sizeName.StartsWith("Visa (China)")
            ? new IdGuide("China visa",
                // 33 x 48 mm: head height 28-33 mm, 15-22 mm wide.
                0.86, 0.58, 0.69,
                0.36, 0.48,
                "China 33 × 48 mm: head height 28–33 mm, width 15–22 mm; white background, ears visible, no head covering.")
            : null;
}
