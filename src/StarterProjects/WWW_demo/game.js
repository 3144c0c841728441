const canvas = document.getElementById("game");
const context = canvas.getContext("2d");
const scoreText = document.getElementById("score");
const player = { x: 220, y: 140, size: 30 };
const star = { x: 0, y: 0, size: 16 };
const keys = {};
let score = 0;

function moveStar() {
  star.x = Math.random() * (canvas.width - star.size);
  star.y = Math.random() * (canvas.height - star.size);
}

document.addEventListener("keydown", (event) => { keys[event.key] = true; });
document.addEventListener("keyup", (event) => { keys[event.key] = false; });

function frame() {
  if (keys.ArrowLeft) player.x -= 4;
  if (keys.ArrowRight) player.x += 4;
  if (keys.ArrowUp) player.y -= 4;
  if (keys.ArrowDown) player.y += 4;
  player.x = Math.max(0, Math.min(canvas.width - player.size, player.x));
  player.y = Math.max(0, Math.min(canvas.height - player.size, player.y));

  if (player.x < star.x + star.size && star.x < player.x + player.size &&
      player.y < star.y + star.size && star.y < player.y + player.size) {
    score++;
    scoreText.textContent = "Punkty: " + score;
    moveStar();
  }

  context.fillStyle = "#1e1e3c";
  context.fillRect(0, 0, canvas.width, canvas.height);
  context.fillStyle = "#50c878";
  context.fillRect(player.x, player.y, player.size, player.size);
  context.fillStyle = "#fad23c";
  context.fillRect(star.x, star.y, star.size, star.size);
  requestAnimationFrame(frame);
}

moveStar();
frame();
